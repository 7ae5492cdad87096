/*
 * Registers the UDP scanner: options load as UdpOptions, each scan gets a UdpScanner carrying the
 * caller's attributes, and two editors are offered. CreateScanner casts options directly, so it
 * expects an object from LoadOptions and throws InvalidCastException otherwise.
 */
using Sysavik.NetViewer.Plugins.API;
using System.Collections.Generic;

namespace Sysavik.NetViewer.Plugins.UDP
{
  public class UdpPlugin : Plugin
  {
    public override string Name { get { return "UDP"; } }

    public override ScannerOptions LoadOptions(IOptionsLoader loader)
    {
      return new UdpOptions(loader);
    }

    public override Scanner CreateScanner(string address, Login login, Dictionary<string, string> attributes, ScannerOptions options, ScanCompletedCallback callback, object userObject)
    {
      UdpScanner scanner = new UdpScanner(address, login, (UdpOptions)options, callback, userObject);
      scanner.Attributes = attributes;
      return scanner;
    }

    public override IEnumerable<IPluginEditor> GetEditors()
    {
      yield return new UdpPluginEditor();
      yield return new GeneralPluginEditor();
    }

    public override bool IsLoginRequired { get { return true; } }
  }
}
