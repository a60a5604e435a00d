using Avalonia.Controls;

namespace TelleZo.App;

/// <summary>
/// Spinner for a label zone; reuses the stock NumericUpDown style instead of looking for one keyed to this subclass.
/// </summary>
public sealed class ZoneNumericUpDown : NumericUpDown
{
    protected override Type StyleKeyOverride => typeof(NumericUpDown);
}
