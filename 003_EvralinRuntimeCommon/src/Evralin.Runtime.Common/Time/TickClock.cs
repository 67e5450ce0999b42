namespace Evralin.Runtime.Common.Time;

/// <summary>Monotone Uhr aus <see cref="Environment.TickCount64"/> (Millisekunden).</summary>
public sealed class TickClock : IMonotonicClock
{
    public long Ticks => Environment.TickCount64;
}
