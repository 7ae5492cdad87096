using Sysavik.NetViewer.Plugins.API;
using System.Windows.Controls;

namespace Sysavik.NetViewer.Plugins.UDP
{
  public partial class UdpPluginEditor : UserControl, IPluginEditor
  {
    public UdpPluginEditor()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Expects UdpOptions as created by UdpPlugin.LoadOptions. Both ports accept 0 to 65535, and a
    /// local port of 0 means an ephemeral one.
    /// </summary>
    public void Init(ScannerOptions options)
    {
      UdpOptions opt = (UdpOptions)options;
      edPort.Value = opt.Port;
      edLocalPort.Value = opt.LocalPort;
      edMessage.Text = opt.Message;

      edPort.MinValue = 0;
      edPort.MaxValue = 65535;
      edLocalPort.MinValue = 0;
      edLocalPort.MaxValue = 65535;
    }

    public void Apply(ScannerOptions options)
    {
      UdpOptions opt = (UdpOptions)options;
      opt.Port = edPort.Value;
      opt.LocalPort = edLocalPort.Value;
      opt.Message = edMessage.Text;
    }
  }
}
