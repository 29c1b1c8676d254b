using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// A fixed-capacity byte arena that overwrites the oldest packets when full (FIFO eviction),
/// so the total captured-payload memory is hard-capped at allocation.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PcapRingBuffer
{
    private readonly byte[] _data;
    /// <summary>
    /// Next byte to write; always in [0, capacity).
    /// </summary>
    private int _writePosition;
    /// <summary>
    /// Sum of retained entry lengths; never above capacity after Add.
    /// </summary>
    private long _usedBytes;
    private readonly object _lock = new();
    private readonly Queue<PacketEntry> _entries = new();

    /// <summary>
    /// Creates a ring buffer with fixed capacity (default 64 MiB).
    /// </summary>
    /// <param name="capacityBytes">Maximum capacity in bytes.</param>
    public PcapRingBuffer(int capacityBytes = 64 * 1024 * 1024)
    {
        if (capacityBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacityBytes), "Capacity must be positive.");
        }

        _data = new byte[capacityBytes];
    }

    /// <summary>
    /// Capacity in bytes (fixed allocation).
    /// </summary>
    public long CapacityBytes => _data.Length;

    /// <summary>
    /// Used bytes (sum of packet lengths, not logical entry count).
    /// </summary>
    public long UsedBytes
    {
        get
        {
            lock (_lock) { return _usedBytes; }
        }
    }

    /// <summary>
    /// Retained packet count.
    /// </summary>
    public int Count
    {
        get
        {
            lock (_lock) { return _entries.Count; }
        }
    }

    /// <summary>
    /// Add a packet to the buffer, evicting oldest packets until it fits.
    /// </summary>
    /// <param name="data">Packet bytes.</param>
    /// <param name="timestamp">Timestamp for the packet.</param>
    /// <param name="isSent">True if outbound from local capture point.</param>
    public void Add(ReadOnlySpan<byte> data, DateTimeOffset timestamp, bool isSent)
    {
        // Checked outside the lock because capacity never changes; it guarantees the eviction loop
        // can always free enough room.
        if (data.Length > _data.Length)
        {
            throw new ArgumentException($"Packet of {data.Length} bytes exceeds buffer capacity of {_data.Length} bytes.", nameof(data));
        }

        lock (_lock)
        {
            // Retained packets fill the used bytes ending at the write position, so freeing space
            // from the oldest end is enough for the new packet not to overlap any kept one.
            while (_usedBytes + data.Length > _data.Length && _entries.Count > 0)
            {
                var removed = _entries.Dequeue();
                _usedBytes -= removed.Length;
            }

            int offset = _writePosition;

            // Copy the first span (to end of buffer or full packet).
            int firstCopy = Math.Min(data.Length, _data.Length - _writePosition);
            data.Slice(0, firstCopy).CopyTo(_data.AsSpan(_writePosition, firstCopy));

            // Wrap around if needed.
            if (firstCopy < data.Length)
            {
                data.Slice(firstCopy).CopyTo(_data.AsSpan(0, data.Length - firstCopy));
            }

            // With capacity 10, position 8 and a 4-byte packet, 2 bytes go to 8..9, 2 to 0..1, and
            // the position becomes 2.
            _writePosition = (_writePosition + data.Length) % _data.Length;
            _usedBytes += data.Length;
            _entries.Enqueue(new PacketEntry(timestamp, offset, data.Length, isSent));
        }
    }

    /// <summary>
    /// Packet entries whose timestamps fall within the given window (inclusive), oldest-first.
    /// </summary>
    /// <param name="from">Start of the inclusive time window.</param>
    /// <param name="to">End of the inclusive time window.</param>
    public IReadOnlyList<PacketEntry> GetRange(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_lock)
        {
            var list = new List<PacketEntry>();
            foreach (var e in _entries)
            {
                // Every entry is scanned, so packets added out of time order are still returned.
                if (e.Timestamp >= from && e.Timestamp <= to) { list.Add(e); }
            }
            return list;
        }
    }

    /// <summary>
    /// Snapshot all entries currently retained, oldest-first.
    /// </summary>
    public IReadOnlyList<PacketEntry> GetAll()
    {
        lock (_lock)
        {
            return _entries.ToList();
        }
    }

    /// <summary>
    /// Copy packet bytes into a new array (handles wrap-around).
    /// </summary>
    /// <param name="entry">Packet metadata.</param>
    public byte[] GetPacketData(PacketEntry entry)
    {
        lock (_lock)
        {
            var result = new byte[entry.Length];
            // The bytes belong to the entry only while it is retained; after eviction or Clear the
            // range may hold newer packets.
            int firstPart = Math.Min(entry.Length, _data.Length - entry.Offset);
            Array.Copy(_data, entry.Offset, result, 0, firstPart);

            if (firstPart < entry.Length)
            {
                Array.Copy(_data, 0, result, firstPart, entry.Length - firstPart);
            }

            return result;
        }
    }

    /// <summary>
    /// Evict entries older than the given cutoff.
    /// </summary>
    /// <param name="cutoff">Timestamp cutoff.</param>
    public void EvictBefore(DateTimeOffset cutoff)
    {
        lock (_lock)
        {
            // Stops at the first entry not older than the cutoff, so an older entry queued behind
            // a newer one stays.
            while (_entries.Count > 0 && _entries.Peek().Timestamp < cutoff)
            {
                var removed = _entries.Dequeue();
                _usedBytes -= removed.Length;
            }
        }
    }

    /// <summary>
    /// Clear all entries and reset the write position.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            // Restarting at zero is valid only because no entries remain.
            _writePosition = 0;
            _usedBytes = 0;
        }
    }
}
