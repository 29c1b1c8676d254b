namespace TelvoMex.Core.Probing;

/// <summary>
/// Picks the ports an ECMP enumeration walks through. Successive cycles step through the dynamic
/// port range (RFC 6335, 49152–65535) by a prime stride from a start drawn from the sequence's
/// timestamp, so every cycle of one sequence gets a distinct port and different sequences start in
/// different places.
/// </summary>
public static class PortSelector
{
    /// <summary>First port of the dynamic range.</summary>
    public const int DynamicRangeStart = 49152;

    /// <summary>Number of ports in the dynamic range (49152–65535).</summary>
    public const int DynamicRangeSize = 16384;

    /// <summary>
    /// Prime stride between cycles. Being odd it is coprime with the power-of-two range size, so
    /// the first <see cref="DynamicRangeSize"/> cycles never repeat a port.
    /// </summary>
    public const int PrimeStride = 7919;

    /// <summary>
    /// The port for <paramref name="cycle"/> of the sequence that started at
    /// <paramref name="sequenceStartTs"/> (Unix seconds). The same pair always gives the same port.
    /// </summary>
    public static int GetPrimedPort(int cycle, double sequenceStartTs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycle);

        // The start offset mixes the timestamp's whole seconds so neighbouring sequences do not
        // begin on neighbouring ports.
        var seconds = (ulong)Math.Abs(Math.Floor(sequenceStartTs));
        var start = (long)(unchecked(seconds * 2654435761UL) % DynamicRangeSize);

        var offset = (start + (long)cycle * PrimeStride) % DynamicRangeSize;
        return DynamicRangeStart + (int)offset;
    }
}
