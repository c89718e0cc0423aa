/*
 * A TimeProvider whose time moves only through Advance, held as Unix milliseconds and read and
 * updated atomically with Interlocked.
 */
namespace CalbeNix.Node;

public sealed class SimulationFakeClock : TimeProvider
{
    private long milliseconds;
    public SimulationFakeClock(DateTimeOffset initial) =>
        milliseconds = initial.ToUnixTimeMilliseconds();
    public override DateTimeOffset GetUtcNow() =>
        DateTimeOffset.FromUnixTimeMilliseconds(Interlocked.Read(ref milliseconds));
    public void Advance(TimeSpan interval)
    {
        if (interval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval));
        // The cast drops fractional milliseconds, so advancing by 1.9 ms adds 1.
        Interlocked.Add(ref milliseconds,
            checked((long)interval.TotalMilliseconds));
    }
}
