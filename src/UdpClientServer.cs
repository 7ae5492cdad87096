/*
 * Lets every request with the same fixed local port share one UDP socket bound to that port, keyed
 * in a static map by the bound endpoint. The map lock guards the map, each server's packet set and
 * its socket field. Completions and cancellations, including the user callbacks, run under that
 * lock. Each request is a packet that posts its own receive, with its own buffer, on the shared
 * socket and then sends. A received datagram goes to every packet whose target address matches the
 * sender. The socket is closed and unmapped when its last packet is cancelled.
 */
using Sysavik.NetViewer.Plugins.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Sysavik.NetViewer.Plugins.UDP
{
  /// <summary>
  /// Requests with the same fixed local port share one socket bound to that port.
  /// </summary>
  public class UdpClientServer
  {
    private static readonly Dictionary<EndPoint, UdpClientServer> local2cs = new Dictionary<EndPoint, UdpClientServer>();

    private volatile Socket socket;
    private readonly HashSet<UdpClientServerPacket> packets = new HashSet<UdpClientServerPacket>();

    private UdpClientServer(Socket socket)
    {
      this.socket = socket;
    }

    public static UdpPacket Send(byte[] sendBuffer, IPAddress ip, int localPort, int remotePort, UdpCallbackDelegate callback)
    {
      EndPoint localEP = new IPEndPoint((ip.AddressFamily == AddressFamily.InterNetworkV6) ? IPAddress.IPv6Any : IPAddress.Any, localPort);

      lock (local2cs)
      {
        UdpClientServerPacket packet;
        UdpClientServer server;
        if (!local2cs.TryGetValue(localEP, out server))
        {
          Socket s = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
          try
          {
            // The new server enters the map only after the bind and the first posts succeed, so a
            // failed bind leaves no entry behind.
            s.Bind(localEP);
            server = new UdpClientServer(s);
            packet = new UdpClientServerPacket(server, ip, remotePort, callback);
            packet.Send(sendBuffer);
          }
          catch
          {
            s.Dispose();
            throw;
          }
          local2cs.Add(localEP, server);
        }
        else
        {
          packet = new UdpClientServerPacket(server, ip, remotePort, callback);
          packet.Send(sendBuffer);
        }
        // Completions take this same lock, so a completion on another thread finds the packet
        // already in the set.
        server.packets.Add(packet);
        return packet;
      }
    }

    private class UdpClientServerPacket : UdpPacket
    {
      private readonly UdpClientServer owner;
      private readonly IPAddress ip;
      private readonly int remotePort;
      private readonly UdpCallbackDelegate callback;
      private readonly byte[] recvBuffer = new byte[4096];

      public UdpClientServerPacket(UdpClientServer owner, IPAddress ip, int remotePort, UdpCallbackDelegate callback)
      {
        this.owner = owner;
        this.ip = ip;
        this.remotePort = remotePort;
        this.callback = callback;
      }

      public void Send(byte[] sendBuffer)
      {
        EndPoint endPoint = new IPEndPoint(ip, remotePort);
        IPEndPoint remoteEP = new IPEndPoint(ip, remotePort);

        Socket s = owner.socket;

        s.BeginReceiveFrom(recvBuffer, 0, recvBuffer.Length, SocketFlags.None, ref endPoint, RecvCallback, null);
        s.BeginSendTo(sendBuffer, 0, sendBuffer.Length, SocketFlags.None, remoteEP, SendCallback, null);
      }

      private void SendCallback(IAsyncResult res)
      {
        lock (local2cs)
        {
          if (owner.socket == null)
          {
            ScannerUtils.Dispose(res);
            return;
          }
          try
          {
            owner.socket.EndSendTo(res);
          }
          catch (Exception ex)
          {
            Cancel();
            callback(null, 0, 0, ex);
          }
          finally
          {
            ScannerUtils.Dispose(res);
          }
        }
      }

      private void RecvCallback(IAsyncResult res)
      {
        lock (local2cs)
        {
          if (owner.socket == null)
          {
            ScannerUtils.Dispose(res);
            return;
          }
          try
          {
            EndPoint remoteEP = new IPEndPoint(ip, remotePort);
            int len = owner.socket.EndReceiveFrom(res, ref remoteEP);
            IPEndPoint sender = (IPEndPoint)remoteEP;
            int port = sender.Port;

            List<UdpClientServerPacket> allPackets = new List<UdpClientServerPacket>(owner.packets);
            bool found = false;
            foreach (UdpClientServerPacket p in allPackets)
            {
              if (Equals(sender.Address, p.ip))
              {
                p.Cancel();
                p.callback(recvBuffer, len, port, null);
                found = true;
              }
            }

            // A datagram from an unmatched sender is dropped, and this packet's receive is posted
            // again so it keeps waiting.
            if (!found)
            {
              remoteEP = new IPEndPoint(ip, remotePort);
              owner.socket.BeginReceiveFrom(recvBuffer, 0, recvBuffer.Length, SocketFlags.None, ref remoteEP, RecvCallback, null);
            }
          }
          catch (Exception ex)
          {
            Cancel();
            callback(null, 0, 0, ex);
          }
          finally
          {
            ScannerUtils.Dispose(res);
          }
        }
      }

      public override void Cancel()
      {
        lock (local2cs)
        {
          if (owner.socket == null) return;
          // Only a packet still in the set counts, so a second Cancel, or one after a reply, does
          // nothing. Removing the last packet closes the socket and drops its map entry, and the
          // null socket then makes pending completions return early.
          if (owner.packets.Remove(this))
          {
            if (owner.packets.Count == 0)
            {
              local2cs.Remove(owner.socket.LocalEndPoint);
              try { owner.socket.Close(); } catch { /* mute */ }
              try { owner.socket.Dispose(); } catch { /* mute */ }
              owner.socket = null;
            }
          }
        }
      }

    }
  }
}
