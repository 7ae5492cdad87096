// Stand-in for the host program's plugin API (assembly anv_api): a monitored item's options.
namespace Sysavik.NetViewer.Plugins.API
{
  public interface IOptionsLoader
  {
    int GetIntDef(string name, int def);

    string GetStringDef(string name, string def);
  }

  public interface IOptionsWriter
  {
    void SetInt(string name, int value);

    void SetString(string name, string value);
  }

  public class ScannerOptions
  {
    public ScannerOptions(IOptionsLoader loader)
    {
      TimeoutSec = loader.GetIntDef("TimeoutSec", 5);
    }

    public virtual void Save(IOptionsWriter writer)
    {
      if (TimeoutSec != 5) writer.SetInt("TimeoutSec", TimeoutSec);
    }

    public int TimeoutSec { get; set; }
  }

  public class SocketOptions : ScannerOptions
  {
    public SocketOptions(IOptionsLoader loader)
      : base(loader)
    {
      Port = loader.GetIntDef("Port", 7);
    }

    public override void Save(IOptionsWriter writer)
    {
      base.Save(writer);
      if (Port != 7) writer.SetInt("Port", Port);
    }

    public int Port { get; set; }
  }
}
