using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TelleZo.App;
using TelleZo.Core;
using TelleZo.Localization;
using TelleZo.Project;
using TelleZo.Tests.Project;
using Xunit;
using static TelleZo.Tests.App.StudioWindowFixture;

namespace TelleZo.Tests.App;

/// <summary>The studio window's account button and About window, with the companion stand-in as the account executable.</summary>
[Collection("ProjectProtection")]
public sealed class AccountWindowTests : IDisposable
{
    private readonly StudioWindowFixture studio = new(StudioWindowFixture.AccountStandIn);
    private MainWindow window = null!;

    public AccountWindowTests() => ProjectProtection.Configure(TestProjectKeys.Service());

    public void Dispose() => studio.Dispose();

    /// <summary>A new class's window, built and shown as the File menu's New project does.</summary>
    private void Open()
    {
        window = new MainWindow(new PremierProject(Guid.NewGuid(), ProjectVersion.V8, new Playlist([], []), [], []));
        window.Show();
    }

    private static void Click(Button button, string header) =>
        button.ContextMenu!.ItemsSource!.Cast<MenuItem>().Single(item => (string)item.Header! == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [AvaloniaFact]
    public async Task Refresh_and_sign_out_end_in_the_refusal_text_without_a_crash()
    {
        Open();
        var account = Named<Button>(window, "PremierAccount");
        var footer = Named<TextBlock>(window, "UserStatus");
        // The status asked for on opening reads inactive (the companion cannot be reached here); two seconds
        // after the last status the button shows its panel caption again.
        await Until(() => Equals(account.Content, Loc.T("License.Inactive")));
        await Until(() => Equals(account.Content, Loc.T("Account.Panel")));

        Click(account, Loc.T("Account.Refresh"));
        Assert.Equal(Loc.T("Account.Updating"), account.Content);
        await Until(() => Equals(account.Content, Loc.T("License.Inactive")));
        Click(account, Loc.T("Account.SignOut"));
        // On Linux the platform refuses the companion's pipe (on Windows the stand-in answers signed out):
        // both end in the generic failure; a companion missing from an earlier window's setting names itself.
        await Until(() => footer.Text == Loc.T("Common.OperationFailed") || footer.Text == Loc.T("Account.ComponentMissing"));
        Assert.Equal(Loc.T("License.Inactive"), account.Content);
        Assert.True(window.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void About_opens_from_the_file_menu()
    {
        Open();
        Click(Named<Button>(window, "ProjectMenu"), Loc.T("Ui.AboutPremier360Studio"));

        var about = Assert.Single(window.OwnedWindows);
        Assert.True(about.IsVisible);
        Assert.Equal(Loc.T("Ui.About_B402CF") + StudioBranding.Name, about.Title);
        Assert.Equal("Version " + StudioBranding.Version, about.GetLogicalDescendants().OfType<TextBlock>().Single(text => text.Name == "AboutVersion").Text);
        about.Close();
        window.Close();
    }
}
