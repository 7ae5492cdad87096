// Stand-in for the host program's plugin API (assembly anv_api): helpers for scanners.
using System;
using System.Collections.Generic;

namespace Sysavik.NetViewer.Plugins.API
{
  public static class ScannerUtils
  {
    /// <summary>
    /// Replaces {address}, {user}, {password} and {NAME} for each attribute; anything else stays.
    /// </summary>
    public static string ReplaceMacros(string text, string address, Login login, Dictionary<string, string> attributes)
    {
      text = text.Replace("{address}", address);
      if (login != null)
      {
        text = text.Replace("{user}", login.User).Replace("{password}", login.Password);
      }
      if (attributes != null)
      {
        foreach (KeyValuePair<string, string> attribute in attributes)
        {
          text = text.Replace("{" + attribute.Key + "}", attribute.Value);
        }
      }
      return text;
    }

    /// <summary>
    /// Releases the wait handle of a finished asynchronous call.
    /// </summary>
    public static void Dispose(IAsyncResult res)
    {
      if (res != null) res.AsyncWaitHandle.Close();
    }
  }
}
