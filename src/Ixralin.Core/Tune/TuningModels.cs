/*
 * Two immutable records: a corner's click value with its string form and bounds, and one setting
 * change.
 */
namespace Ixralin.Core.Tune;


public sealed record CornerPressure(Corner Corner, int ClickValue, string StringValue, int MinClick, int MaxClick);


public sealed record AppliedDelta(string Section, string SettingName, int OldValue, int NewValue, string Reason);
