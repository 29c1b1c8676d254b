namespace TelvoMex.Core.Discovery;

/// <summary>
/// Walks Cisco type/length/value records: a big-endian 16-bit type, a big-endian 16-bit length
/// (<see cref="CiscoTlvLength"/> says what it counts), then the value.
/// </summary>
/// <remarks>
/// The walk ends at the first record that does not fit — a header past the end, a length under
/// the header for <see cref="CiscoTlvLength.IncludesHeader"/>, or a value running past the
/// buffer — and the records read before it stand. Nothing past a malformed record is read,
/// because its length is what says where the next one starts.
/// </remarks>
internal static class CiscoTlvReader
{
    /// <summary>Type and length, two bytes each.</summary>
    internal const int HeaderLength = 4;

    /// <summary>One record. <see cref="Value"/> is a window on the caller's buffer, not a copy.</summary>
    internal readonly record struct Tlv(ushort Type, ReadOnlyMemory<byte> Value);

    /// <summary>The records from <paramref name="offset"/> to the end of <paramref name="data"/>.</summary>
    internal static IEnumerable<Tlv> Read(byte[] data, int offset, CiscoTlvLength length)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        return Walk(data, offset, length);
    }

    private static IEnumerable<Tlv> Walk(byte[] data, int offset, CiscoTlvLength lengthRule)
    {
        int at = offset;
        while (at + HeaderLength <= data.Length)
        {
            ushort type = (ushort)((data[at] << 8) | data[at + 1]);
            int declared = (data[at + 2] << 8) | data[at + 3];
            int valueLength;
            if (lengthRule == CiscoTlvLength.IncludesHeader)
            {
                // A length under the header would stall or rewind the walk.
                if (declared < HeaderLength)
                    yield break;
                valueLength = declared - HeaderLength;
            }
            else
            {
                valueLength = declared;
            }

            int valueStart = at + HeaderLength;
            if (valueStart + valueLength > data.Length)
                yield break;

            yield return new Tlv(type, new ReadOnlyMemory<byte>(data, valueStart, valueLength));
            at = valueStart + valueLength;
        }
    }
}
