/*
 * Defines tuning enums: whether an apply is ready or why it is not, the four wheel corners, and
 * front or rear anti-roll bar.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixralin.Core.Tune
{
    public enum ApplyStatus
    {
        Ready,
        NoTrackMapping,
        NoBaselineFound
    }

    public enum Corner
    {
        FrontLeft,
        FrontRight,
        RearLeft,
        RearRight
    }

    public enum Arb
    {
        Front,
        Rear
    }
}
