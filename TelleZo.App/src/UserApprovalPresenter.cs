using System.Text.Json;
using TelleZo.Localization;
using TelleZo.Metadata;

namespace TelleZo.App;

public static class UserApprovalPresenter
{
    /// <summary>
    /// The export goes on only when the fresh suite status grants it now; a refusal stops it with
    /// the localized reason.
    /// </summary>
    public static void AccessDecision(JsonElement status)
    {
        try { OnlineExportAuthorization.RequireFreshGrant(status); }
        catch (InvalidOperationException ex) when (ex.Message == "Export.ExcelOnlineRequired") { throw new InvalidOperationException(Loc.T(ex.Message)); }
    }
}
