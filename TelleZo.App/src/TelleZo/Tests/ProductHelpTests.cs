/*
 * Checks that the transition-handle tooltip mentions the orange marker and carries the Esc
 * shortcut line.
 */
using TelleZo.App;
using Xunit;

namespace TelleZo.Tests;

public class ProductHelpTests
{
    [Fact]
    public void ControlledTransitionTooltipExplainsWhatTheUserIsAdjusting()
    {
        Assert.Contains("orange", ProductHelp.Tools["TransitionHandles"].Tooltip);
        Assert.Contains("Esc", ProductHelp.Tools["TransitionHandles"].Tooltip);
    }
}
