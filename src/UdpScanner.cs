/*
 * Probes a host by sending one UDP message to its resolved address and timing the first reply. The
 * message comes from the options, with macros expanded and %XX escapes decoded. It goes out
 * through a private socket, or through the shared one when a fixed local port is set. The packet
 * field marks the request as pending: Callback and Tick clear it under the lock before reporting.
 * Whichever runs first reports the outcome, and the other then finds null and does nothing.
 */
using Sysavik.NetViewer.Plugins.API;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Sysavik.NetViewer.Plugins.UDP
{
  public delegate void UdpCallbackDelegate(byte[] buffer, int len, int port, Exception ex);

  public class UdpScanner : SocketScanner
  {
    private volatile Stopwatch stopwatch;
    private volatile UdpPacket packet;
    private volatile IPAddress ip;
    private readonly Login login;
    private readonly object locker = new object();

    public UdpScanner(string address, Login login, UdpOptions options, ScanCompletedCallback callback, object userObject)
      : base(address, options, callback, userObject)
    {
      this.login = login;
    }

    public new UdpOptions Options { get { return (UdpOptions)base.Options; } }

    private byte[] CalcSendBuffer()
    {
      string message = ScannerUtils.ReplaceMacros(Options.Message, Address, login, Attributes);
      int length = message.Length;
      StringBuilder sb = new StringBuilder(length);
      for (int i = 0; i < length; i++)
      {
        char c = message[i];
        // Only uppercase hex digits decode, and two characters must follow the %: "A%41B" becomes
        // "AAB", while "%4a" and a trailing "%4" stay literal. The decoded char is later UTF-8
        // encoded, so %FF yields the two bytes C3 BF.
        if (c == '%' && i < length - 2)
        {
          char hc1 = message[i + 1];
          char hc2 = message[i + 2];
          if (IsHex(hc1) && IsHex(hc2))
          {
            c = (char)int.Parse(message.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier);
            i += 2;
          }
        }
        sb.Append(c);
      }
      return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private bool IsHex(char c)
    {
      return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
    }

    protected override void OnAddressResolved(IPAddress[] ipAddresses)
    {
      lock (locker)
      {
        try
        {
          // Only the first resolved address is used. Callback takes the same lock, so a completion
          // on another thread waits until packet and stopwatch are assigned.
          this.ip = ipAddresses[0];

          byte[] sendBuffer = CalcSendBuffer();
          if (Options.LocalPort == 0)
          {
            this.packet = UDP.UdpClient.Send(sendBuffer, this.ip, Port, Callback);
          }
          else
          {
            this.packet = UdpClientServer.Send(sendBuffer, this.ip, Options.LocalPort, Port, Callback);
          }

          stopwatch = Stopwatch.StartNew();
        }
        catch (SocketException sex)
        {
          int errorCode = Scanner.GetSocketErrorCode(sex.SocketErrorCode);
          OnError(errorCode, sex);
        }
        catch (Exception ex)
        {
          OnError(0, ex);
        }
      }
    }

    private void Callback(byte[] buffer, int len, int port, Exception ex)
    {
      lock (locker)
      {
        if (packet == null) return;
        packet = null;

        if (ex != null)
        {
          if (ex is SocketException)
          {
            SocketException sex = (SocketException)ex;
            // MessageSize, a reply larger than the 4096-byte receive buffer, falls through and
            // counts as a response.
            if (sex.SocketErrorCode != SocketError.MessageSize)
            {
              int errorCode = Scanner.GetSocketErrorCode(sex.SocketErrorCode);
              OnError(errorCode, ex);
              return;
            }
          }
          else
          {
            OnError(0, ex);
            return;
          }
        }

        long ping = 0;
        if (stopwatch != null)
        {
          stopwatch.Stop();
          ping = stopwatch.ElapsedMilliseconds;
        }
        string message = string.Format("Response received from {0}:{1} in {2} ms", ip, port, ping);
        OnSucceeded(ping, message);
      }
    }

    public override void Tick()
    {
      UdpPacket timedOut = null;
      lock (locker)
      {
        if (packet != null)
        {
          if (stopwatch != null)
          {
            // With TimeoutSec 5, the first Tick after 5000 elapsed ms times out the request.
            // Before the stopwatch starts, no timeout applies.
            if (stopwatch.ElapsedMilliseconds > Options.TimeoutSec * 1000)
            {
              stopwatch = null;
              timedOut = packet;
              packet = null;
            }
          }
        }
      }
      // Cancelled outside the lock: a shared socket's reply callback holds its own lock while it
      // waits for this one.
      if (timedOut != null)
      {
        timedOut.Cancel();
        OnError(20, "");
      }
    }
  }
}
