// Does the host program's part: loads the plug-in's options, runs one check per address and
// prints the results.
using Sysavik.NetViewer.Plugins.API;
using Sysavik.NetViewer.Plugins.UDP;
using System;
using System.Collections.Generic;
using System.Threading;

namespace UdpCheck
{
  public class Program
  {
    /// <summary>
    /// Serves options from the NAME=VALUE arguments; a name that was not given yields the caller's
    /// default, and GetIntDef throws FormatException when the given text is not a whole number.
    /// </summary>
    private class DictionaryLoader : IOptionsLoader
    {
      private readonly Dictionary<string, string> values;

      public DictionaryLoader(Dictionary<string, string> values)
      {
        this.values = values;
      }

      public int GetIntDef(string name, int def)
      {
        return values.ContainsKey(name) ? int.Parse(values[name]) : def;
      }

      public string GetStringDef(string name, string def)
      {
        return values.ContainsKey(name) ? values[name] : def;
      }
    }

    public static int Main(string[] args)
    {
      List<string> addresses = new List<string>();
      Dictionary<string, string> values = new Dictionary<string, string>();
      foreach (string arg in args)
      {
        int eq = arg.IndexOf('=');
        // Only an '=' after the first character splits a pair, so "Port=53" sets Port to "53",
        // while "=53" or "host" is taken as an address; a repeated name keeps its last value.
        if (eq > 0) values[arg.Substring(0, eq)] = arg.Substring(eq + 1);
        else addresses.Add(arg);
      }
      if (addresses.Count == 0)
      {
        Console.WriteLine("Usage: UdpCheck ADDRESS... [NAME=VALUE...]");
        return 1;
      }

      UdpPlugin plugin = new UdpPlugin();
      DictionaryLoader loader = new DictionaryLoader(values);
      ScannerOptions options = plugin.LoadOptions(loader);
      Login login = new Login();
      login.User = loader.GetStringDef("User", "");
      login.Password = loader.GetStringDef("Password", "");

      string[] results = new string[addresses.Count];
      bool allSucceeded = true;
      ScanCompletedCallback callback = delegate(object userObject, bool succeeded, int errorCode, long ping, string message)
      {
        // The lock stops reports arriving on different threads from interleaving their writes to
        // results and allSucceeded.
        lock (results)
        {
          int i = (int)userObject;
          results[i] = succeeded ? message : string.Format("error {0}: {1}", errorCode, message);
          allSucceeded &= succeeded;
        }
      };
      List<Scanner> scanners = new List<Scanner>();
      for (int i = 0; i < addresses.Count; i++)
      {
        // The same pairs also go in as attributes, and i comes back as userObject, so each report
        // lands in its own address's slot.
        Scanner scanner = plugin.CreateScanner(addresses[i], login, values, options, callback, i);
        scanners.Add(scanner);
        scanner.Start();
      }
      // A null slot means that scanner has not reported yet; a Tick every 100 ms lets pending
      // scanners act on their time limits.
      while (Array.IndexOf(results, null) >= 0)
      {
        Thread.Sleep(100);
        foreach (Scanner scanner in scanners) scanner.Tick();
      }
      for (int i = 0; i < addresses.Count; i++)
      {
        Console.WriteLine("{0}: {1}", addresses[i], results[i]);
      }
      // The exit code is 0 only when every check reported success.
      return allSucceeded ? 0 : 1;
    }
  }
}
