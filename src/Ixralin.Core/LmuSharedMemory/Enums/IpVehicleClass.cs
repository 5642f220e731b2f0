namespace Ixralin.Core.LmuSharedMemory.Enums
{
    /// <summary>
    /// Vehicle class. Unknown = not yet captured.
    /// </summary>
    public enum IpVehicleClass : byte
    {
        /// <summary>
        /// Byte-backed values with gaps, so convert them by value and never by position.
        /// </summary>
        Hypercar  = 0,
        Lmp2Elms  = 2,
        Lmp2      = 3,
        Lmp3      = 4,
        Gte       = 5,
        Gt3       = 6,
        PaceCar   = 8,
        Unknown   = 255
    }
}
