/*
 * Sends one datagram from a fresh socket bound to an ephemeral local port and reports the first
 * datagram that comes back. Send posts a receive and then the send on that socket. A failed
 * completion or the first reply closes the socket and then invokes the callback with either the
 * received bytes or the exception. The socket field also marks the request as live: Close nulls it
 * before closing, so a completion that arrives after a close or a Cancel sees null and returns
 * without invoking the callback.
 */
using Sysavik.NetViewer.Plugins.API;
using System;
using System.Net;
using System.Net.Sockets;

namespace Sysavik.NetViewer.Plugins.UDP
{
  public class UdpClient : UdpPacket
  {
    private volatile Socket socket;
    private readonly IPAddress ip;
    private readonly int remotePort;
    private readonly UdpCallbackDelegate callback;
    private readonly byte[] recvBuffer = new byte[4096];

    public UdpClient(IPAddress ip, int remotePort, UdpCallbackDelegate callback)
    {
      this.ip = ip;
      this.remotePort = remotePort;
      this.callback = callback;
    }

    public void Send(byte[] sendBuffer)
    {
      IPEndPoint localEP = new IPEndPoint((ip.AddressFamily == AddressFamily.InterNetworkV6) ? IPAddress.IPv6Any : IPAddress.Any, 0);
      socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
      try
      {
        socket.Bind(localEP);

        EndPoint endPoint = new IPEndPoint(ip, remotePort);
        IPEndPoint remoteEP = new IPEndPoint(ip, remotePort);
        // The receive is posted before the send, so it is already pending when the datagram
        // leaves. It accepts a datagram from any sender and overwrites endPoint with that sender.
        socket.BeginReceiveFrom(recvBuffer, 0, recvBuffer.Length, SocketFlags.None, ref endPoint, RecvCallback, null);
        socket.BeginSendTo(sendBuffer, 0, sendBuffer.Length, SocketFlags.None, remoteEP, SendCallback, null);
      }
      catch
      {
        // If the bind or either post fails, the socket is released before the exception reaches
        // the caller.
        Close();
        throw;
      }
    }

    private void SendCallback(IAsyncResult res)
    {
      Socket s = socket;
      if (s == null)
      {
        ScannerUtils.Dispose(res);
        return;
      }
      try
      {
        s.EndSendTo(res);
      }
      catch (Exception ex)
      {
        Close();
        callback(null, 0, 0, ex);
      }
      finally
      {
        ScannerUtils.Dispose(res);
      }
    }

    private void RecvCallback(IAsyncResult res)
    {
      Socket s = socket;
      if (s == null)
      {
        ScannerUtils.Dispose(res);
        return;
      }
      try
      {
        EndPoint remoteEP = new IPEndPoint(ip, remotePort);
        int len = s.EndReceiveFrom(res, ref remoteEP);
        int port = ((IPEndPoint)remoteEP).Port;

        Close();
        callback(recvBuffer, len, port, null);
      }
      catch (Exception ex)
      {
        Close();
        callback(null, 0, 0, ex);
      }
      finally
      {
        ScannerUtils.Dispose(res);
      }
    }

    private void Close()
    {
      Socket s = socket;
      socket = null;
      if (s != null)
      {
        try { s.Close(); } catch { /* mute */ }
        try { s.Dispose(); } catch { /* mute */ }
      }
    }

    public override void Cancel()
    {
      Close();
    }

    public static UdpPacket Send(byte[] sendBuffer, IPAddress ip, int remotePort, UdpCallbackDelegate callback)
    {
      UdpClient client = new UdpClient(ip, remotePort, callback);
      client.Send(sendBuffer);
      return client;
    }

  }
}
