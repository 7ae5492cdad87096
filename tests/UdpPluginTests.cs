/*
 * Exercises the UDP plug-in against ordinary UDP sockets on loopback addresses that play the part
 * of the checked hosts. Each test builds a Check, which loads options from a Store, creates and
 * starts a scanner the way the host does, and records the callback's outcome before setting Done.
 * The test then reads the scanner's datagram with Receive, replies or stays silent, calls Tick
 * itself where a time limit matters, and waits on Done. Store is also an options writer, so saved
 * options can be loaded back.
 */
using Sysavik.NetViewer.Plugins.API;
using Sysavik.NetViewer.Plugins.UDP;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Sysavik.NetViewer.Plugins.UDP.Tests
{
  public class UdpPluginTests
  {
    private const string DefaultMessage = "UDP request by Sysavik Net Viewer";

    /// <summary>
    /// Values hold boxed ints and strings side by side, so reading a name as the other kind throws
    /// InvalidCastException.
    /// </summary>
    private class Store : IOptionsLoader, IOptionsWriter
    {
      public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

      public int GetIntDef(string name, int def)
      {
        return Values.ContainsKey(name) ? (int)Values[name] : def;
      }

      public string GetStringDef(string name, string def)
      {
        return Values.ContainsKey(name) ? (string)Values[name] : def;
      }

      public void SetInt(string name, int value)
      {
        Values[name] = value;
      }

      public void SetString(string name, string value)
      {
        Values[name] = value;
      }
    }

    /// <summary>
    /// Runs one scanner as the host does and keeps its result.
    /// </summary>
    private class Check
    {
      /// <summary>
      /// Set only after Completed has stored the outcome, so a successful WaitOne means the result
      /// fields are filled.
      /// </summary>
      public readonly ManualResetEvent Done = new ManualResetEvent(false);
      public readonly Scanner Scanner;
      public bool Succeeded;
      public int ErrorCode;
      public string Message;
      /// <summary>
      /// Ticked from a second thread while this check reports its result.
      /// </summary>
      public Check TickedWhileReporting;

      /// <summary>
      /// Writes the target's port into the given store before loading options, so Checks sharing
      /// one store each overwrite the previous Port.
      /// </summary>
      public Check(EndPoint target, Store store, Dictionary<string, string> attributes)
      {
        store.Values["Port"] = ((IPEndPoint)target).Port;
        UdpPlugin plugin = new UdpPlugin();
        Scanner = plugin.CreateScanner(((IPEndPoint)target).Address.ToString(), new Login(), attributes, plugin.LoadOptions(store), Completed, null);
        Scanner.Start();
      }

      /// <summary>
      /// When TickedWhileReporting is set, the other scanner is ticked on a fresh thread from
      /// inside this report, and Join gives up after 500 ms, so a Tick that blocks does not hang
      /// the test here.
      /// </summary>
      private void Completed(object userObject, bool succeeded, int errorCode, long ping, string message)
      {
        Succeeded = succeeded;
        ErrorCode = errorCode;
        Message = message;
        if (TickedWhileReporting != null)
        {
          Thread tick = new Thread(TickedWhileReporting.Scanner.Tick);
          tick.IsBackground = true;
          tick.Start();
          tick.Join(500);
        }
        Done.Set();
      }
    }

    private static Socket Bind(string address, int port)
    {
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      // After 3 seconds without a datagram, ReceiveFrom throws instead of blocking the test
      // forever.
      socket.ReceiveTimeout = 3000;
      // Mono reuses addresses by default; here a port in use must fail to bind.
      socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
      // Port 0 lets the system pick a free port, which PortOf reads back.
      socket.Bind(new IPEndPoint(IPAddress.Parse(address), port));
      return socket;
    }

    private static int PortOf(Socket socket)
    {
      return ((IPEndPoint)socket.LocalEndPoint).Port;
    }

    /// <summary>
    /// Returns only the bytes received; from receives the sender's endpoint, which a reply is sent
    /// back to.
    /// </summary>
    private static byte[] Receive(Socket socket, out EndPoint from)
    {
      byte[] buffer = new byte[4096];
      from = new IPEndPoint(IPAddress.Any, 0);
      int len = socket.ReceiveFrom(buffer, ref from);
      byte[] data = new byte[len];
      Array.Copy(buffer, data, len);
      return data;
    }

    [Fact]
    public void CheckFromEphemeralPortSucceedsOnReply()
    {
      UdpPlugin plugin = new UdpPlugin();
      Assert.Equal("UDP", plugin.Name);
      Assert.True(plugin.IsLoginRequired);
      using (Socket responder = Bind("127.0.0.1", 0))
      {
        Check check = new Check(responder.LocalEndPoint, new Store(), null);
        Assert.IsType<UdpScanner>(check.Scanner);
        EndPoint from;
        // With no Message option, the scanner sends DefaultMessage as UTF-8.
        Assert.Equal(DefaultMessage, Encoding.UTF8.GetString(Receive(responder, out from)));
        // Larger than the plug-in's 4096-byte buffer.
        responder.SendTo(new byte[5000], from);
        Assert.True(check.Done.WaitOne(3000));
        Assert.True(check.Succeeded);
        // The reply is 5000 bytes, yet the check still succeeds and names the responder's address
        // and port.
        Assert.Matches("^Response received from 127.0.0.1:" + PortOf(responder) + " in \\d+ ms$", check.Message);
      }
    }

    [Fact]
    public void MessageReplacesMacrosThenDecodesEscapes()
    {
      using (Socket responder = Bind("127.0.0.1", 0))
      {
        Store store = new Store();
        // Macros are replaced first: "{site}" becomes "%42", giving "%42%41%4a%E9%4". Decoding
        // then turns %42 and %41 into bytes 0x42 and 0x41, leaves "%4a" and the trailing "%4" as
        // literal text, and turns %E9 into é, sent as UTF-8 0xC3 0xA9.
        store.Values["Message"] = "{site}%41%4a%E9%4";
        Dictionary<string, string> attributes = new Dictionary<string, string>();
        attributes["site"] = "%42";
        new Check(responder.LocalEndPoint, store, attributes);
        EndPoint from;
        byte[] expected = { 0x42, 0x41, 0x25, 0x34, 0x61, 0xC3, 0xA9, 0x25, 0x34 };
        Assert.Equal(expected, Receive(responder, out from));
      }
    }

    [Fact]
    public void ChecksFromFixedLocalPortShareOneSocket()
    {
      int localPort;
      // Binding port 0 and closing the socket yields a port number to use as the scanners'
      // LocalPort.
      using (Socket probe = Bind("0.0.0.0", 0))
      {
        localPort = PortOf(probe);
      }
      using (Socket responder1 = Bind("127.0.0.1", 0))
      using (Socket responder2 = Bind("127.0.0.2", 0))
      using (Socket stranger = Bind("127.0.0.3", 0))
      {
        Store store = new Store();
        store.Values["LocalPort"] = localPort;
        Check check1 = new Check(responder1.LocalEndPoint, store, null);
        Check check2 = new Check(responder2.LocalEndPoint, store, null);
        EndPoint from1, from2;
        Receive(responder1, out from1);
        Receive(responder2, out from2);
        // Both scanners sent from the configured LocalPort, which is what lets them share one
        // socket.
        Assert.Equal(localPort, ((IPEndPoint)from1).Port);
        Assert.Equal(localPort, ((IPEndPoint)from2).Port);

        // A datagram from an address neither check targets completes neither of them.
        stranger.SendTo(new byte[1], new IPEndPoint(IPAddress.Loopback, localPort));
        Assert.False(check1.Done.WaitOne(300));
        Assert.False(check2.Done.WaitOne(0));

        responder1.SendTo(new byte[1], from1);
        responder2.SendTo(new byte[1], from2);
        Assert.True(check1.Done.WaitOne(3000) && check2.Done.WaitOne(3000));
        Assert.True(check1.Succeeded && check2.Succeeded);

        // The last check to finish closed the shared socket, so the port binds again, and so
        // does the next check's.
        Bind("0.0.0.0", localPort).Close();
        Check check3 = new Check(responder1.LocalEndPoint, store, null);
        Receive(responder1, out from1);
        responder1.SendTo(new byte[1], from1);
        Assert.True(check3.Done.WaitOne(3000));
        Assert.True(check3.Succeeded);

        // One reply completes both checks; the first one's report ticks the other past its limit
        // while the reply still holds the shared socket, and neither may deadlock.
        store.Values["TimeoutSec"] = 0;
        Check check4 = new Check(responder1.LocalEndPoint, store, null);
        Check check5 = new Check(responder1.LocalEndPoint, store, null);
        check4.TickedWhileReporting = check5;
        check5.TickedWhileReporting = check4;
        Receive(responder1, out from1);
        Receive(responder1, out from1);
        Thread.Sleep(50);
        responder1.SendTo(new byte[1], from1);
        Assert.True(check4.Done.WaitOne(3000) && check5.Done.WaitOne(3000));
        // Exactly one check succeeds: the first to report takes the reply, and its report ticks
        // the other past its limit.
        Assert.NotEqual(check4.Succeeded, check5.Succeeded);
      }
    }

    [Fact]
    public void NoReplyGivesErrorTwentyOnceTimeoutPasses()
    {
      using (Socket responder = Bind("127.0.0.1", 0))
      {
        Store store = new Store();
        // A 1-second limit: the Tick at about 500 ms leaves the check pending, and the one at
        // about 1100 ms ends it with error code 20.
        store.Values["TimeoutSec"] = 1;
        Check check = new Check(responder.LocalEndPoint, store, null);
        Thread.Sleep(500);
        check.Scanner.Tick();
        Assert.False(check.Done.WaitOne(0));
        Thread.Sleep(600);
        check.Scanner.Tick();
        Assert.True(check.Done.WaitOne(0));
        Assert.False(check.Succeeded);
        Assert.Equal(20, check.ErrorCode);
      }
    }

    [Fact]
    public void SocketErrorGivesItsCode()
    {
      SocketError expected = SocketError.Success;
      using (Socket socket = Bind("127.0.0.1", 0))
      {
        try
        {
          // Sending to port 0 fails on this system; the caught code is what the scanner is
          // expected to report for the same target.
          socket.SendTo(new byte[1], new IPEndPoint(IPAddress.Loopback, 0));
        }
        catch (SocketException sex)
        {
          expected = sex.SocketErrorCode;
        }
      }
      // Makes sure the send really failed, so comparing against expected means something.
      Assert.NotEqual(SocketError.Success, expected);
      Check check = new Check(new IPEndPoint(IPAddress.Loopback, 0), new Store(), null);
      Assert.True(check.Done.WaitOne(3000));
      Assert.False(check.Succeeded);
      Assert.Equal(Scanner.GetSocketErrorCode(expected), check.ErrorCode);
    }

    [Fact]
    public void OptionsSaveOnlyWhatDiffersFromDefaults()
    {
      UdpPlugin plugin = new UdpPlugin();
      // An empty Store gives the defaults, LocalPort 0 and DefaultMessage.
      UdpOptions options = (UdpOptions)plugin.LoadOptions(new Store());
      Assert.Equal(0, options.LocalPort);
      Assert.Equal(DefaultMessage, options.Message);
      Store saved = new Store();
      options.Save(saved);
      // Options equal to their defaults are left out of what Save writes.
      Assert.False(saved.Values.ContainsKey("LocalPort") || saved.Values.ContainsKey("Message"));

      options.LocalPort = 5000;
      options.Message = "ping";
      options.Save(saved);
      // Loading from the Store that Save wrote to brings back the changed values.
      UdpOptions loaded = (UdpOptions)plugin.LoadOptions(saved);
      Assert.Equal(5000, loaded.LocalPort);
      Assert.Equal("ping", loaded.Message);
    }
  }
}
