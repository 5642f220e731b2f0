using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ixralin.Core.Coach;
using Ixralin.Core.Tune;
using Ixralin.Overlay.Services;

namespace Ixralin.Overlay;

/// <summary>
/// The whole tune-advice flow, self-contained: open it, point it at a
/// setup (dropdown of .svm files for the track's folders; plain entry box when
/// no files are readable), get advice (posts it to the card + previews the
/// planned changes - nothing writes to the game until you ask), then apply.
/// applying only ever writes "&lt;name&gt; ixralin.svm"; the original setup is never changed.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class TuneAdviceWindow : Window
{
    private readonly string _dbPath;
    private readonly string? _settingsRoot;
    private readonly string _car;
    private readonly string _track;
    private readonly string _comboKey;
    private ApplyPlan? _plan;
    private List<TuneAdviceRow> _rows = new();

    /// <summary>true once coaching was actually posted - home re-pulls the card then.</summary>
    public bool PostedAdvice { get; private set; }

    public TuneAdviceWindow(string dbPath, string? settingsRoot, string car, string track)
    {
        InitializeComponent();
        _dbPath = dbPath;
        _settingsRoot = settingsRoot;
        // Blank names become placeholders for the header and hint text; _car also feeds
        // FilterForCar below.
        _car = string.IsNullOrWhiteSpace(car) ? "(unknown car)" : car;
        _track = string.IsNullOrWhiteSpace(track) ? "(unknown track)" : track;
        // Built from the raw arguments, not the placeholders, so "GT3" at "Spa" keys as "GT3|Spa"
        // and a blank car gives "|Spa". GetAdvice_Click writes under the same key.
        _comboKey = car + "|" + track;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        HeaderText.Text = "tune advice - " + _track + " · " + _car;
        // On a miss lastUsed stays null, which NameMatches treats as no match and the name box
        // shows as empty.
        App.Config.SetupNames.TryGetValue(_comboKey, out var lastUsed);
        var baselines = ListSetupFiles();
        if (baselines.Count > 0)
        {
            // narrow to files that match the driven car - keep showing
            // everything when nothing matches, so the combo is never just empty
            var forCar = TuneApplyPlanner.FilterForCar(baselines, _car, null);
            var matchedCar = forCar.Count > 0;
            var items = (matchedCar ? forCar : baselines).Select(b => new SetupOption(b)).ToList();
            SetupCombo.ItemsSource = items;
            // Pick order is the last-used name, then the first race setup, then the first item.
            // items[0] exists because one of the two lists shown is non-empty.
            SetupCombo.SelectedItem = items.FirstOrDefault(i => NameMatches(i, lastUsed))
                ?? items.FirstOrDefault(i => i.Option.IsRace)
                ?? items[0];
            SetupHint.Text = (matchedCar ? "setups for " + _car + " at this track. " : "no setup matched " + _car + ", showing all setups for this track. ")
                + "applying writes a new \"<setup> ixralin.svm\" copy; the original is never changed.";
        }
        else
        {
            SetupCombo.Visibility = Visibility.Collapsed;
            SetupNameBox.Visibility = Visibility.Visible;
            SetupNameBox.Text = lastUsed ?? "";
            SetupHint.Text = _settingsRoot == null
                ? "couldn't locate your LMU settings folder, so no setup files could be listed. type the setup name; advice-only (nothing to apply against)."
                : "no setup files found for this track. type the setup name; advice-only (nothing to apply against). save a setup in-game (garage -> setup -> save) to enable apply.";
        }
    }

    /// <summary>
    /// GetAdvice_Click stores the name without its extension, but a full file name such as "Spa
    /// Race.svm" matches too. Both comparisons ignore case.
    /// </summary>
    private static bool NameMatches(SetupOption i, string? lastUsed) =>
        !string.IsNullOrWhiteSpace(lastUsed) &&
        (string.Equals(Path.GetFileNameWithoutExtension(i.Option.FileName), lastUsed, StringComparison.OrdinalIgnoreCase)
            || string.Equals(i.Option.FileName, lastUsed, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any scan failure is logged and yields an empty list, which puts the window into typed-name,
    /// advice-only mode.
    /// </summary>
    private IReadOnlyList<BaselineOption> ListSetupFiles()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_settingsRoot)) return Array.Empty<BaselineOption>();
            var folder = TuneApplyPlanner.ResolveTrackFolder(_track, _settingsRoot);
            return folder == null ? Array.Empty<BaselineOption>() : TuneApplyPlanner.ListBaselines(_settingsRoot, folder);
        }
        catch (Exception ex)
        {
            RemoteLog.Error("coach-tune", "setup scan failed: " + ex.Message, null);
            return Array.Empty<BaselineOption>();
        }
    }

    private async void GetAdvice_Click(object sender, RoutedEventArgs e)
    {
        // The combo wins when it holds a file. Once collapsed it has no selection, so the typed
        // name is used and setupPath stays null.
        var selected = SetupCombo.SelectedItem as SetupOption;
        var setupPath = selected?.Option.Path;
        var setupName = setupPath != null
            ? Path.GetFileNameWithoutExtension(setupPath)
            : SetupNameBox.Text.Trim();
        if (setupName.Length == 0) { ShowStatus("enter or pick the setup you ran"); return; }
        // The name is saved before analysis, so it is pre-selected next time even if the analysis
        // fails.
        App.Config.SetupNames[_comboKey] = setupName;
        App.Config.Save();

        // Only GetAdvice is re-enabled in finally. Apply comes back only through RenderAdvice, so
        // a failure leaves it off with the old rows cleared.
        GetAdviceButton.IsEnabled = false;
        ApplyButton.IsEnabled = false;
        AdviceList.ItemsSource = null;
        ExtraNotesText.Visibility = Visibility.Collapsed;
        ShowStatus("analyzing tune advice...");
        try
        {
            // The database read and plan build run off the UI thread. setupPath and setupName are
            // captured before the await.
            var (payload, plan) = await Task.Run(() =>
            {
                var p = CoachExport.BuildPayload(_dbPath, includeTuneAdvice: true);
                ApplyPlan? pl = null;
                // A plan needs a real setup file and a settings root, so typed names always give a
                // null plan.
                if (setupPath != null && _settingsRoot != null)
                    pl = TunePlanBuilder.ForSession(_dbPath, _settingsRoot, setupPath);
                return (p, pl);
            });
            // No payload means too few laps. Nothing is posted and PostedAdvice stays false.
            if (payload == null) { ShowStatus("insufficient laps in this session for tune advice"); return; }

            // prefix each setup advice line with the setup we assumed - it may be wrong,
            // and it has to be easy to tell what the advice is measured against
            var hadTyreAdvice = false;
            foreach (var a in payload.TuneAdvice ?? new List<CoachingPayload.AdviceDto>())
            {
                // Tyre telemetry lines keep their text and are shown separately by RenderAdvice.
                // All other lines get the prefix before posting, so the card shows it too, e.g.
                // "setup Spa Race: ...".
                if (string.Equals(a.Area, "Tyre Telemetry", StringComparison.Ordinal))
                    hadTyreAdvice = true;
                else
                    a.Recommendation = "setup " + setupName + ": " + a.Recommendation;
            }
            if (hadTyreAdvice)
                RemoteLog.Warn("coach-tune", "insufficient tyre telemetry", new
                {
                    session = Path.GetFileName(_dbPath)
                });
            await App.Ixralin.PostCoachingAsync(payload);
            // Set only after the post returns; any exception skips it.
            PostedAdvice = true;
            RenderAdvice(payload, plan);
        }
        catch (Exception ex)
        {
            RemoteLog.Error("coach-tune", ex.Message, new { session = Path.GetFileName(_dbPath) });
            ShowStatus("tune advice failed: " + ex.Message);
        }
        finally
        {
            GetAdviceButton.IsEnabled = true;
        }
    }

    private void RenderAdvice(CoachingPayload payload, ApplyPlan? plan)
    {
        // Plans whose status isn't Ready are dropped, which keeps Apply disabled.
        _plan = plan != null && plan.Status == ApplyStatus.Ready ? plan : null;
        _rows = new List<TuneAdviceRow>();
        if (_plan != null && _plan.Deltas.Count > 0)
        {
            var docket = TuneDocket.Build(_plan);
            // Rows pair docket[i] with Deltas[i] by index, so the docket must not be longer than
            // Deltas and must keep its order.
            for (var i = 0; i < docket.Count; i++)
                _rows.Add(new TuneAdviceRow(docket[i], _plan.Deltas[i]));
        }
        AdviceList.ItemsSource = _rows;
        ApplyButton.IsEnabled = _rows.Any(r => r.CanApply);

        var extra = new List<string>();
        foreach (var a in payload.TuneAdvice ?? new List<CoachingPayload.AdviceDto>())
        {
            if (string.Equals(a.Area, "Tyre Telemetry", StringComparison.Ordinal))
                extra.Add(a.Area + ": " + a.Recommendation);
        }
        if (_rows.Count == 0)
        {
            // The "no setup file" wording needs both no usable plan and no file selected; a picked
            // file without a usable plan says the plan failed. Every other empty result gets the
            // "no changes" wording.
            extra.Insert(0, _plan == null && SetupCombo.SelectedItem is not SetupOption
                ? "advice posted to your coach card. nothing can be applied without a setup file."
                : _plan == null
                    ? $"advice posted to your coach card. no changes could be planned for this setup ({plan?.Status.ToString() ?? "no settings folder"}), so nothing can be applied."
                    : "advice posted to your coach card. no changes recommended for this setup - this session's tyre signals don't call for a setup move.");
        }
        if (extra.Count > 0)
        {
            ExtraNotesText.Text = string.Join("\n", extra);
            ExtraNotesText.Visibility = Visibility.Visible;
        }
        ShowStatus(_rows.Count > 0
            ? "advice posted. tick the changes you want and hit apply selected."
            : "advice posted.");
    }

    private void ApplySelected_Click(object sender, RoutedEventArgs e)
    {
        if (_plan == null) return;
        // Rows that aren't applicable never reach the planner, even if ticked.
        var chosen = _rows.Where(r => r.CanApply && r.Selected).Select(r => r.Delta).ToList();
        if (chosen.Count == 0) { ShowStatus("nothing ticked - nothing applied"); return; }
        try
        {
            var baselinePath = _plan.BaselineSvmPath;
            // The output sits beside the baseline: "Spa Race.svm" becomes "Spa Race ixralin.svm".
            // Every apply from the same baseline targets that same path.
            var outPath = Path.Combine(
                Path.GetDirectoryName(baselinePath)!,
                Path.GetFileNameWithoutExtension(baselinePath) + " ixralin.svm");
            // The plan is rebuilt with only the ticked deltas. The `with` copy points output at
            // the new file, never at the baseline.
            var plan = TuneApplyPlanner.BuildPlanFromBaseline(_dbPath, baselinePath, chosen) with
            {
                OutputSvmPath = outPath
            };
            var applied = TuneApplyPlanner.Execute(plan);
            RemoteLog.Info("coach-apply", "wrote setup",
                new { path = outPath, changes = applied.Count, baseline = Path.GetFileName(baselinePath) });
            MessageBox.Show(
                $"wrote {Path.GetFileName(outPath)} next to your setups ({applied.Count} change{(applied.Count == 1 ? "" : "s")}). " +
                "load it in lmu: garage -> setup.",
                "tune advice");
            // True tells the opener a setup file was written.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            RemoteLog.Error("coach-apply", ex.Message, null);
            ShowStatus("apply failed: " + ex.Message);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }
}

/// <summary>A discovered setup file for the combo - display metadata (race/qual badge).</summary>
internal sealed class SetupOption
{
    public SetupOption(BaselineOption option)
    {
        Option = option;
        var display = option.FileName;
        // Example display text: "Spa Race.svm · race · GT3".
        if (option.IsRace) display += " · race";
        if (!string.IsNullOrWhiteSpace(option.VehicleClass)) display += " · " + option.VehicleClass;
        Display = display;
    }

    public BaselineOption Option { get; }
    public string Display { get; }
}
