// Stand-in for the host program's plugin API (assembly anv_api): what a plug-in implements.
using System.Collections.Generic;

namespace Sysavik.NetViewer.Plugins.API
{
  public delegate void ScanCompletedCallback(object userObject, bool succeeded, int errorCode, long ping, string message);

  public abstract class Plugin
  {
    public abstract string Name { get; }

    public abstract ScannerOptions LoadOptions(IOptionsLoader loader);

    public abstract Scanner CreateScanner(string address, Login login, Dictionary<string, string> attributes, ScannerOptions options, ScanCompletedCallback callback, object userObject);

    public abstract IEnumerable<IPluginEditor> GetEditors();

    public abstract bool IsLoginRequired { get; }
  }

  public class Login
  {
    public string User { get; set; }

    public string Password { get; set; }
  }
}
