/*
 * Seeded SplitMix64 random generator. Each draw advances the state by one fixed step, so Skip can
 * skip any number of draws at once and a preview reproduces the values of a full-size run.
 */
namespace PrismLoupe.Processing.Generation;

public sealed class SplitMix64
{
    private const ulong Gamma = 0x9E3779B97F4A7C15UL;
    private ulong _state;

    public SplitMix64(ulong seed) => _state = seed;

    public SplitMix64(long seed) : this(unchecked((ulong)seed)) { }

    /// <summary>Skips the given number of draws.</summary>
    public void Skip(ulong draws) => _state = unchecked(_state + draws * Gamma);

    public ulong NextUInt64()
    {
        var z = _state = unchecked(_state + Gamma);
        z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
        z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
        return z ^ (z >> 31);
    }

    /// <summary>Returns a value from minimum to maximum, both included.</summary>
    public long NextInt64Range(long minimum, long maximum)
    {
        var span = unchecked((ulong)(maximum - minimum) + 1UL);
        return span == 0 ? unchecked((long)NextUInt64()) : unchecked(minimum + (long)(NextUInt64() % span));
    }
}
