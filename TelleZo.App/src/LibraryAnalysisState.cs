namespace TelleZo.App;

/// <summary>
/// Analysis state of a library track. Pending is the default (value 0), so a track that was
/// never analysed shows the analyzing text.
/// </summary>
public enum LibraryAnalysisState
{
    Pending,
    Ready,
    Failed
}
