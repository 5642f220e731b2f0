namespace Ixralin.Core.Tune;

/// <summary>
/// One docket line: a setting's value in the baseline (FromValue, -1 when the baseline lacks it;
/// FromLabel its comment) and the value the plan sets (ToValue), with the reason.
/// </summary>
public sealed record DocketRow(
    string Section,
    string SettingName,
    string FriendlyName,
    int FromValue,
    string? FromLabel,
    int ToValue,
    string Why);
