/*
 * A chart point with X and Y and an optional label id.
 */
namespace TelleZo.App;

public sealed record PreviewChartPoint(Guid? LabelId, double X, double Y);
