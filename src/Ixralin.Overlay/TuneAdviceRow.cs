/*
 * Turns one docket row and its matching delta into a tickable advice-list entry, formatting the
 * current-to-recommended change and showing a note for rows that can't be applied.
 */
using System.Windows;
using Ixralin.Core.Tune;

namespace Ixralin.Overlay;

/// <summary>A docket row for the advice list - current vs recommended value, tickable.</summary>
internal sealed class TuneAdviceRow
{
    public TuneAdviceRow(DocketRow r, TuneDelta delta)
    {
        Delta = delta;
        // A negative FromValue marks the row as not applicable, so it gets no change text and
        // shows the note instead.
        CanApply = r.FromValue >= 0;
        Selected = CanApply;   // auto-select what's actually applicable; unapplyable rows stay informational
        Title = r.FriendlyName;
        // FromValue 3 with label "soft" gives "3 (soft)"; with a blank label it gives "3".
        var cur = string.IsNullOrWhiteSpace(r.FromLabel)
            ? r.FromValue.ToString()
            : $"{r.FromValue} ({r.FromLabel})";
        Change = CanApply ? $"{cur} -> {r.ToValue}" : "";
        Why = r.Why;
        Note = CanApply ? "" : "not in this setup file - can't be applied";
        NoteVisibility = Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool Selected { get; set; }
    public bool CanApply { get; }
    public string Title { get; }
    public string Change { get; }
    public string Why { get; }
    public string Note { get; }
    public Visibility NoteVisibility { get; }
    public TuneDelta Delta { get; }
}
