/*
 * Adds the local port (0 for an ephemeral one) and the request message to the socket options. Save
 * writes each value only when it differs from its default, so unchanged values are left out.
 */
using Sysavik.NetViewer.Plugins.API;

namespace Sysavik.NetViewer.Plugins.UDP
{
  public class UdpOptions : SocketOptions
  {
    private const string DefaultMessage = "UDP request by Sysavik Net Viewer";

    public UdpOptions(IOptionsLoader loader)
      : base(loader)
    {
      LocalPort = loader.GetIntDef("LocalPort", 0);
      Message = loader.GetStringDef("Message", DefaultMessage);
    }

    public override void Save(IOptionsWriter writer)
    {
      base.Save(writer);
      if (LocalPort != 0) writer.SetInt("LocalPort", LocalPort);
      if (Message != DefaultMessage) writer.SetString("Message", Message);
    }

    public int LocalPort { get; set; }

    public string Message { get; set; }
  }
}
