namespace Ixralin.Core.Tune;

/// <summary>
/// A single tuning change: one setting, its new value, and *why*.
/// </summary>
/// <param name="Section">
/// Optional <c>.svm</c> section the setting lives under. <c>null</c> means the setting is
/// looked up across the whole file.
/// </param>
public sealed record TuneDelta(string SettingName, int NewValue, string Reason, string? Section = null);

/// <summary>
/// The exact changes a car folder will receive, and <i>why</i>. A pure data value — building
/// one never touches disk.
/// </summary>
/// <param name="Deltas">The planned setting changes.</param>
/// <param name="Status">How a real apply will proceed.</param>
public sealed record ApplyPlan(
    string TrackName,
    string CarName,
    string TargetFolder,
    string BaselineSvmPath,
    string OutputSvmPath,
    IReadOnlyList<TuneDelta> Deltas,
    ApplyStatus Status);
