/*
 * Runs a first-run setup window that collects a rig name, a telemetry folder and at most one team
 * code, then applies them through the shared App.Config and App.Ixralin objects. On load it fills
 * the name and folder, and the status line shows whether a folder is known. Finish checks the
 * codes first. It then renames and registers only for a changed name, saves the folder, and joins
 * or pairs. Any failure returns or throws with the window still open and a message shown.
 * SetupDone is saved and the owner hub refreshed only after every step succeeds.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using Microsoft.Win32;
using Ixralin.Overlay.Services;

namespace Ixralin.Overlay;

/// <summary>
/// First-run wizard: the rig name (already auto-resolved), where LMU keeps its telemetry, and one
/// optional invite/link code to join a team. Skipping a step is fine: each is just an empty box.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Null or blank means no folder is known, which shows the error status and the Browse button.
    /// </summary>
    private string? _folder;
    /// <summary>
    /// The name shown at load. Finish compares against it to decide whether to rename and
    /// re-register.
    /// </summary>
    private string _initialName = "";

    public SetupWizardWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _initialName = App.Config.ResolvedRigName;
        WizRigName.Text = _initialName;
        // A saved folder wins over auto-detection, and the locator is only consulted when the
        // config value is blank.
        _folder = !string.IsNullOrWhiteSpace(App.Config.TelemetryFolder)
            ? App.Config.TelemetryFolder
            : LmuTelemetryLocator.Resolve();
        UpdateFolderStatus();
    }

    private void UpdateFolderStatus()
    {
        if (!string.IsNullOrWhiteSpace(_folder))
        {
            WizFolderStatus.Text = "✓ " + _folder;
            WizFolderStatus.Foreground = (System.Windows.Media.Brush)FindResource("Accent");
            WizBrowseBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            WizFolderStatus.Text = "✗ no LMU install found - use Browse to set the folder manually";
            WizFolderStatus.Foreground = (System.Windows.Media.Brush)FindResource("Destructive");
            WizBrowseBtn.Visibility = Visibility.Visible;
        }
    }

    private void WizBrowse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Select your LMU telemetry folder",
            Multiselect = false
        };
        // The dialog starts in the current folder only if that directory still exists.
        if (!string.IsNullOrWhiteSpace(_folder) && Directory.Exists(_folder))
            dialog.InitialDirectory = _folder;
        if (dialog.ShowDialog(this) == true)
        {
            _folder = dialog.FolderName;
            UpdateFolderStatus();
        }
    }

    private async void WizFinish_Click(object sender, RoutedEventArgs e)
    {
        // Null text becomes an empty string, so an empty box means the step is skipped.
        string invite = WizInviteCode.Text?.Trim().ToUpperInvariant() ?? "";
        string link = WizLinkCode.Text?.Trim().ToUpperInvariant() ?? "";
        if (invite.Length > 0 && link.Length > 0)
        {
            WizStatus.Text = "enter only one code - invite OR link, not both";
            return;
        }

        // The button is disabled across the awaits to stop double submits, and the finally
        // re-enables it on every exit, including early returns.
        WizFinishBtn.IsEnabled = false;
        try
        {
            // Rename only if the name actually changed (skips a pointless API call).
            string wanted = WizRigName.Text?.Trim() ?? "";
            if (wanted.Length > 0 && wanted != _initialName)
            {
                App.Config.RigName = wanted;
                App.Config.Save();
                await App.Ixralin.RegisterAsync(App.Config);
            }

            if (!string.IsNullOrWhiteSpace(_folder) && _folder != App.Config.TelemetryFolder)
            {
                App.Config.TelemetryFolder = _folder;
                App.Config.Save(); // persist before any join step
            }

            if (invite.Length > 0 || link.Length > 0)
            {
                // Joining or pairing needs a registered rig. Returning here leaves SetupDone
                // unsaved, so pressing Finish again retries.
                if (!App.Ixralin.Registered)
                {
                    WizStatus.Text = "rig is still registering - wait a moment and press finish again, or clear the code to skip";
                    return;
                }

                if (invite.Length > 0)
                {
                    var team = await App.Ixralin.JoinTeamAsync(invite, App.Ixralin.DisplayName);
                    if (team == null)
                    {
                        WizStatus.Text = "no team with that code - fix it or clear the field to skip";
                        return;
                    }
                }
                else
                {
                    // A null Team means the pairing failed. The shown text falls back to "link
                    // failed" when no Error is given.
                    PairRigResult result = await App.Ixralin.PairRigAsync(link);
                    if (result.Team == null)
                    {
                        WizStatus.Text = (result.Error ?? "link failed") + " - fix it or clear the field to skip";
                        return;
                    }
                }
            }

            // SetupDone is set last, so it stays false whenever an earlier step returned or threw.
            App.Config.SetupDone = true;
            App.Config.Save();
            (Owner as HubWindow)?.ApplyWizardResults();
            Close();
        }
        catch (Exception ex)
        {
            WizStatus.Text = "setup failed: " + ex.Message;
        }
        finally
        {
            WizFinishBtn.IsEnabled = true;
        }
    }
}
