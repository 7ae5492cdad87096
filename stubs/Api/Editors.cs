// Stand-in for the host program's plugin API (assembly anv_api): the options editors' parts.
using System;
using System.Windows.Controls;

namespace Sysavik.NetViewer.Plugins.API
{
  public interface IPluginEditor
  {
    void Init(ScannerOptions options);

    void Apply(ScannerOptions options);
  }

  public class IntTextBox : TextBox
  {
    public IntTextBox()
    {
      MinValue = int.MinValue;
      MaxValue = int.MaxValue;
    }

    public int MinValue { get; set; }

    public int MaxValue { get; set; }

    /// <summary>
    /// Text that isn't a number reads as MinValue.
    /// </summary>
    public int Value
    {
      get
      {
        int value;
        if (!int.TryParse(Text, out value)) return MinValue;
        return Math.Max(MinValue, Math.Min(MaxValue, value));
      }
      set { Text = value.ToString(); }
    }
  }

  /// <summary>
  /// The host's editor of the options every scanner has.
  /// </summary>
  public class GeneralPluginEditor : UserControl, IPluginEditor
  {
    private readonly IntTextBox edTimeoutSec = new IntTextBox();

    public GeneralPluginEditor()
    {
      Content = edTimeoutSec;
    }

    public void Init(ScannerOptions options)
    {
      edTimeoutSec.Value = options.TimeoutSec;
    }

    public void Apply(ScannerOptions options)
    {
      options.TimeoutSec = edTimeoutSec.Value;
    }
  }
}
