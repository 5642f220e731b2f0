namespace Ixralin.Core.Tune;

/// <summary>One baseline a tune can be set against.</summary>
/// <param name="Path">Null = "stock", not a vendor file.</param>
public sealed record BaselineOption(string? Path, string FileName, string VehicleClass, bool IsRace);
