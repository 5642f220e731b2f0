namespace Ixralin.Core.LmuSharedMemory.Enums
{
    /// <summary>
    /// Championship selector for a vehicle. Unknown = not yet captured.
    /// </summary>
    public enum IpVehicleChampionship : byte
    {
        /// <summary>
        /// Values are stored as a single byte, so every member must stay within 0 to 255.
        /// </summary>
        Wec2023  = 0,
        Wec2024  = 1,
        Wec2025  = 2,
        Wec2026  = 3,
        Elms2025 = 16,
        Elms2026 = 17,
        Unknown  = 255
    }
}
