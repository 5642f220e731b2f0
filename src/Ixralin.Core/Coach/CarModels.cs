namespace Ixralin.Core.Coach;

/// <summary>
/// Translates an LMU livery/team name to the car model a mechanic
/// would actually call it. LMU's <c>CarScreenName</c> is the team /
/// livery (e.g. "Iron Lynx 2024 #60:WEC") while the real car is the
/// Lamborghini Huracán LMGT3 Evo2, so the coach message shows the model
/// and keeps the livery just for recognition — and the car- and
/// all-class aggregates then group per model rather than per livery.
/// Only liveries we have positively identified are mapped; anything
/// else (unknown liveries, rental cars whose CarScreenName is already
/// the model) passes through unchanged via <see cref="Resolve"/> /
/// <see cref="Display"/>.
/// </summary>
public static class CarModels
{
    /// <summary>
    /// The model behind a livery, or null when we don't know it.
    /// </summary>
    public static string? Resolve(string? carName)
    {
        // A null name is treated as unknown rather than thrown on, so Display can still fall
        // through to its placeholder.
        if (carName is null) return null;
        // Trimming before lookup lets " Iron Lynx 2024 #60:WEC " hit the same entry as the exact
        // key; the dictionary's ordinal-ignore-case comparer also lets "iron lynx 2024 #60:wec"
        // match. Whitespace-only or unmapped names return null.
        return ByLivery.TryGetValue(carName.Trim(), out var model) ? model : null;
    }

    /// <summary>
    /// A display name that never comes out blank: the model when known,
    /// otherwise the trimmed carName, otherwise a placeholder.
    /// </summary>
    public static string Display(string? carName)
        => Resolve(carName)
           ?? (string.IsNullOrWhiteSpace(carName) ? "(car)" : carName.Trim());

    // Keys are the exact CarScreenName strings observed in the field
    // data, ordinal-ignore-case compared. Only add entries we've
    // positively verified.
    private static readonly Dictionary<string, string> ByLivery = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Iron Lynx 2024 #60:WEC"] = "Lamborghini Huracán LMGT3 Evo2",
        ["Z06GT3R Custom Team 2025 #397"] = "Chevrolet Corvette Z06 GT3.R",
        ["JMW Motorsport 2025 #66:ELMS"] = "Ferrari 296 LMGT3",
        ["McLaren Custom Team 2024 #397"] = "McLaren 720S LMGT3 Evo",
        // The GT3 R Custom Team 2025 entry.
        ["911GT3R Custom Team 2025 #397"] = "Porsche 911 LMGT3 R",
        // The Bend Manthey and Manthey DK Engineering are WEC teams
        // running Porsche 911 LMGT3 R.
        ["The Bend Manthey 2026 #92:WEC"] = "Porsche 911 LMGT3 R",
        ["Manthey DK Engineering 2026 #91:WEC"] = "Porsche 911 LMGT3 R",
    };
}
