/*
 * Handle through which a pending UDP request can be cancelled.
 */
namespace Sysavik.NetViewer.Plugins.UDP
{
  public abstract class UdpPacket
  {
    public abstract void Cancel();
  }
}
