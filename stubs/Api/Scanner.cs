// Stand-in for the host program's plugin API (assembly anv_api): a check of one address.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Sysavik.NetViewer.Plugins.API
{
  public abstract class Scanner
  {
    private readonly ScanCompletedCallback callback;
    private readonly object userObject;

    protected Scanner(string address, ScannerOptions options, ScanCompletedCallback callback, object userObject)
    {
      Address = address;
      Options = options;
      this.callback = callback;
      this.userObject = userObject;
    }

    public string Address { get; private set; }

    public Dictionary<string, string> Attributes { get; set; }

    public ScannerOptions Options { get; private set; }

    public abstract void Start();

    public abstract void Tick();

    protected void OnSucceeded(long ping, string message)
    {
      callback(userObject, true, 0, ping, message);
    }

    protected void OnError(int errorCode, Exception ex)
    {
      OnError(errorCode, ex.Message);
    }

    protected void OnError(int errorCode, string message)
    {
      callback(userObject, false, errorCode, 0, message);
    }

    public static int GetSocketErrorCode(SocketError error)
    {
      return (int)error;
    }
  }

  public abstract class SocketScanner : Scanner
  {
    protected SocketScanner(string address, ScannerOptions options, ScanCompletedCallback callback, object userObject)
      : base(address, options, callback, userObject)
    {
    }

    public int Port { get { return ((SocketOptions)Options).Port; } }

    /// <summary>
    /// Resolves Address, an IP literal or a name, and hands the addresses on.
    /// </summary>
    public override void Start()
    {
      IPAddress[] addresses;
      try
      {
        IPAddress ip;
        addresses = IPAddress.TryParse(Address, out ip) ? new IPAddress[] { ip } : Dns.GetHostAddresses(Address);
      }
      catch (SocketException sex)
      {
        OnError(GetSocketErrorCode(sex.SocketErrorCode), sex);
        return;
      }
      catch (Exception ex)
      {
        OnError(0, ex);
        return;
      }
      OnAddressResolved(addresses);
    }

    protected abstract void OnAddressResolved(IPAddress[] ipAddresses);
  }
}
