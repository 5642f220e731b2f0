/*
 * Parses a line-based setup text into header lines, bracketed sections and setting lines, lets
 * callers change integer values, and writes the text back unchanged except for edited lines. Parse
 * records each line's own terminator in order, and Serialize replays header lines, section headers
 * and body lines in that same order with one running index, so the two must stay in step.
 * SvmSetting keeps each line's raw text and rebuilds it only when SetValue runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixralin.Core.Tune;

/// <summary>
/// One body line; Name is null for lines that are not a name=integer pair, which are kept only for
/// their raw text.
/// </summary>
public sealed class SvmSetting
{
    public string? Name { get; }
    public int Value { get; private set; }
    public string? Comment { get; private set; }
    public string RawLine { get; private set; }
    public bool Dirty { get; private set; }

    internal SvmSetting(string? name, int value, string? comment, string rawLine)
    {
        Name = name;
        Value = value;
        Comment = comment;
        RawLine = rawLine;
    }

    internal void SetValue(int newValue, string? newComment)
    {
        if (Name is null)
        {
            throw new InvalidOperationException("Cannot set a value on a non-setting line.");
        }

        Value = newValue;
        if (newComment is not null)
        {
            Comment = newComment;
        }

        // The rebuilt line drops the original spacing: "  Name = 5 //x" becomes "Name=7//x" after
        // SetValue(7, null).
        RawLine = Comment is null ? $"{Name}={Value}" : $"{Name}={Value}//{Comment}";
        Dirty = true;
    }
}

public sealed class SvmSection
{
    public string Name { get; }
    public string HeaderRaw { get; }
    public IReadOnlyList<SvmSetting> Lines => _lines;
    private readonly List<SvmSetting> _lines = new();

    internal SvmSection(string name, string headerRaw)
    {
        Name = name;
        HeaderRaw = headerRaw;
    }

    internal void Add(SvmSetting line) => _lines.Add(line);

    /// <summary>
    /// Exact, case-sensitive name match; only the first of duplicate names in a section can be
    /// found.
    /// </summary>
    public SvmSetting? Find(string settingName) => _lines.FirstOrDefault(l => l.Name == settingName);
}

public sealed class SvmFile
{
    public IReadOnlyList<string> HeaderLines => _headerRaw;
    public IReadOnlyList<SvmSection> Sections => _sections;

    private readonly List<string> _headerRaw = new();
    private readonly List<SvmSection> _sections = new();
    /// <summary>
    /// One entry per input line, header and body alike, so its count equals the total number of
    /// lines Serialize writes.
    /// </summary>
    private readonly List<string> _terminators = new();

    private SvmFile()
    {
    }

    public static SvmFile Load(string path) => Parse(File.ReadAllText(path));

    public static SvmFile Parse(string text)
    {
        SvmFile file = new();
        SvmSection? current = null;

        int n = text.Length;
        int i = 0;
        while (i < n)
        {
            int lineStart = i;
            while (i < n && text[i] != '\r' && text[i] != '\n')
            {
                i++;
            }

            string raw = text.Substring(lineStart, i - lineStart);
            string terminator;
            if (i >= n)
            {
                terminator = string.Empty; // file ended without a trailing newline
            }
            else if (text[i] == '\r')
            {
                // A lone \r is kept as its own terminator, so mixed line endings survive a round
                // trip.
                if (i + 1 < n && text[i + 1] == '\n')
                {
                    terminator = "\r\n";
                    i += 2;
                }
                else
                {
                    terminator = "\r";
                    i++;
                }
            }
            else
            {
                terminator = "\n";
                i++;
            }

            file._terminators.Add(terminator);
            string trimmed = raw.TrimStart();
            // Trim strips every outer bracket: "  [FRONTLEFT]  " gives FRONTLEFT, while the blanks
            // inside "[ A ]" stay in the name.
            if (trimmed.StartsWith('[') && trimmed.TrimEnd().EndsWith(']'))
            {
                current = new SvmSection(trimmed.TrimEnd().Trim('[', ']'), raw);
                file._sections.Add(current);
                continue;
            }

            // Lines before the first section header are kept verbatim and are never searched for
            // settings.
            if (current is null)
            {
                file._headerRaw.Add(raw);
                continue;
            }

            current.Add(ParseBodyLine(raw));
        }

        return file;
    }

    private static SvmSetting ParseBodyLine(string raw)
    {
        int eq = raw.IndexOf('=');
        // Covers both a line with no '=' and a line starting with '=', neither of which has a
        // name.
        if (eq <= 0)
        {
            return new SvmSetting(null, 0, null, raw);
        }

        // Blanks around the name are not part of it, so "  Name = 5" is found as "Name".
        string name = raw.Substring(0, eq).Trim();
        string rhs = raw.Substring(eq + 1);
        string valueText = rhs;
        string? comment = null;
        int slash = rhs.IndexOf("//", StringComparison.Ordinal);
        if (slash >= 0)
        {
            valueText = rhs.Substring(0, slash);
            comment = rhs.Substring(slash + 2);
        }

        // A non-integer value such as "Name=1.5" makes the line a non-setting, so it can never be
        // edited.
        if (int.TryParse(valueText.Trim(), out int value))
        {
            return new SvmSetting(name, value, comment, raw);
        }

        return new SvmSetting(null, 0, null, raw);
    }

    public SvmSetting? FindSetting(string settingName, string? section = null)
    {
        foreach (SvmSection s in _sections)
        {
            // Sections are checked in file order with a case-insensitive name match; with no
            // section given, the earliest section holding the name wins.
            if (section is not null && !string.Equals(s.Name, section, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            SvmSetting? found = s.Find(settingName);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    public SvmSetting ReplaceValue(string settingName, int newValue, string? section = null, string? newComment = null)
    {
        SvmSetting setting = FindSetting(settingName, section) ?? throw new KeyNotFoundException(
            $"Setting '{settingName}'{(section is null ? "" : $" in section '{section}'")} not found.");
        setting.SetValue(newValue, newComment);
        return setting;
    }

    public string Serialize()
    {
        StringBuilder sb = new();
        int t = 0;
        foreach (string line in _headerRaw)
        {
            sb.Append(line).Append(_terminators[t++]);
        }

        foreach (SvmSection section in _sections)
        {
            sb.Append(section.HeaderRaw).Append(_terminators[t++]);
            foreach (SvmSetting line in section.Lines)
            {
                sb.Append(line.RawLine).Append(_terminators[t++]);
            }
        }

        return sb.ToString();
    }

    public void Save(string path)
    {
        UTF8Encoding utf8 = new(encoderShouldEmitUTF8Identifier: false);
        File.WriteAllText(path, Serialize(), utf8);
    }
}
