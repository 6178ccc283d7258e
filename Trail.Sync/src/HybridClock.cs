namespace Trail.Sync;

/// <summary>
/// A hybrid logical clock timestamp: the largest of the devices' wall-clocks, a counter
/// to break ties within a millisecond, and the minting device as the final tiebreak.
/// Its string form is zero-padded, so string order is chronological order — which is what
/// lets last-write-wins be a plain comparison.
/// </summary>
public readonly record struct Hlc(long Wall, int Counter, string Device) : IComparable<Hlc>
{
    /// <summary>
    /// The empty device makes Zero order before any minted stamp with a non-negative wall.
    /// </summary>
    public static readonly Hlc Zero = new(0, 0, "");

    /// <summary>
    /// Ordering compares the padded string form, so it agrees with the order of serialized stamps;
    /// a negative wall or a counter past five digits would break that agreement.
    /// </summary>
    public int CompareTo(Hlc other) =>
        string.CompareOrdinal(ToString(), other.ToString());

    public static bool operator <(Hlc a, Hlc b) => a.CompareTo(b) < 0;
    public static bool operator >(Hlc a, Hlc b) => a.CompareTo(b) > 0;
    public static bool operator <=(Hlc a, Hlc b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Hlc a, Hlc b) => a.CompareTo(b) >= 0;

    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{Wall:D18}-{Counter:D5}-{Device}");

    public static Hlc Parse(string text)
    {
        // The limit of three keeps any further dashes inside the device part.
        var parts = text.Split('-', 3);
        return new Hlc(long.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                       int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                       parts[2]);
    }
}

/// <summary>
/// Hybrid logical clocks. Stamps follow the wall clock but never run
/// backwards, even across clock jumps, and a remote stamp is observed so that this
/// device's next stamp is known to be later than anything it has seen from peers.
/// </summary>
public sealed class HybridClock
{
    private readonly Func<long> _wallMilliseconds;
    public string Device { get; }
    private Hlc _last;

    public HybridClock(string device) : this(device, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { }

    public HybridClock(string device, Func<long> wallMilliseconds)
    {
        _wallMilliseconds = wallMilliseconds;
        _last = Hlc.Zero;
        Device = device;
    }

    /// <summary>The stamp for the next local change.</summary>
    public Hlc Next()
    {
        var wall = _wallMilliseconds();
        // If the wall clock stalls or runs backwards, the last wall is kept and only the counter
        // grows, so each stamp orders after the one before.
        _last = wall > _last.Wall
            ? new Hlc(wall, 0, Device)
            : new Hlc(_last.Wall, _last.Counter + 1, Device);
        return _last;
    }

    /// <summary>Learns from a remote stamp, so this device's next stamp exceeds it.</summary>
    public void Observe(Hlc remote)
    {
        // A remote stamp is adopted only when it is ahead, and it is re-labelled with this device;
        // the next local stamp then bumps its counter, or moves to a later wall time.
        if (remote.Wall > _last.Wall || (remote.Wall == _last.Wall && remote.Counter > _last.Counter))
            _last = new Hlc(remote.Wall, remote.Counter, Device);
    }
}
