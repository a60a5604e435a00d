using TelleZo.Localization;

namespace TelleZo.App;

public static class ExportFailure
{
    /// <summary>Writes the same redacted diagnostic as a failed start, naming the export stage.</summary>
    public static string? Record(Exception error, string stage) => StartupDiagnostic.Record(error, stage);
    public static string Explain(Exception error) => Loc.Error(error);
}
