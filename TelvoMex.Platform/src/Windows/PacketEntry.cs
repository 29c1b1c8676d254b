using System;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Metadata for one packet held in a <see cref="PcapRingBuffer"/>.
/// </summary>
/// <param name="Timestamp">When the packet was captured.</param>
/// <param name="Offset">Start of the packet bytes in the buffer.</param>
/// <param name="Length">Number of packet bytes.</param>
/// <param name="IsSent">True if outbound from local capture point.</param>
public readonly record struct PacketEntry(DateTimeOffset Timestamp, int Offset, int Length, bool IsSent);
