/*
 * Applies TuneDeltas in list order to a parsed setup, saves it to a new path and returns an
 * AppliedDelta per delta with its old and new values. A later delta on the same setting sees the
 * earlier result as its old value. A missing target throws before saving, after earlier deltas
 * have already changed the in-memory file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixralin.Core.Tune;

public static class SvmWriter
{
    public static IReadOnlyList<AppliedDelta> ApplyDeltas(
        SvmFile file, IReadOnlyList<TuneDelta> deltas, string outputPath, string? inputPath = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(deltas);
        // Runs only when inputPath is given, comparing the full paths as exact strings.
        if (inputPath is not null && Path.GetFullPath(inputPath) == Path.GetFullPath(outputPath))
        {
            throw new ArgumentException("Refusing to overwrite the input setup file; choose a new output path.", nameof(outputPath));
        }

        List<AppliedDelta> applied = new(deltas.Count);
        foreach (TuneDelta d in deltas)
        {
            SvmSetting? setting = file.FindSetting(d.SettingName, d.Section);
            if (setting is null)
            {
                throw new KeyNotFoundException(
                    $"Delta target '{d.SettingName}'{(d.Section is null ? "" : $" in section '{d.Section}'")} not found in setup.");
            }

            int oldValue = setting.Value;
            file.ReplaceValue(d.SettingName, d.NewValue, d.Section);
            // With no section on the delta, the label comes from finding the section whose lines
            // hold this setting by reference.
            applied.Add(new AppliedDelta(d.Section ?? FindContainingSection(file, setting) ?? "?", d.SettingName, oldValue, d.NewValue, d.Reason));
        }

        file.Save(outputPath);
        return applied;
    }

    private static string? FindContainingSection(SvmFile file, SvmSetting setting)
    {
        foreach (SvmSection section in file.Sections)
        {
            if (section.Lines.Contains(setting))
            {
                return section.Name;
            }
        }

        return null;
    }
}
