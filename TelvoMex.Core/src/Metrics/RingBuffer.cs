using System;
using System.Collections.Generic;

namespace TelvoMex.Core.Metrics;

/// <summary>
/// Fixed-capacity ring buffer for time-series data.
/// Overwrites oldest items when full. Thread-safe via internal lock.
/// </summary>
/// <typeparam name="T">Value type — must be a struct for zero-alloc push.</typeparam>
public class RingBuffer<T> where T : struct
{
    private readonly T[] _buffer;
    private readonly DateTimeOffset[] _timestamps;
    private int _head;
    private int _count;
    private readonly object _lock = new();

    /// <summary>
    /// Creates a ring buffer with the given fixed capacity.
    /// </summary>
    /// <param name="capacity">Maximum number of entries before overwriting begins.</param>
    public RingBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _buffer = new T[capacity];
        _timestamps = new DateTimeOffset[capacity];
    }

    /// <summary>
    /// Maximum number of entries the buffer can hold.
    /// </summary>
    public int Capacity => _buffer.Length;

    /// <summary>
    /// Current number of entries in the buffer (0..Capacity).
    /// </summary>
    public int Count
    {
        get { lock (_lock) return _count; }
    }

    /// <summary>
    /// Whether the buffer has wrapped (overwritten at least one entry).
    /// </summary>
    public bool HasWrapped
    {
        get { lock (_lock) return _count >= _buffer.Length; }
    }

    /// <summary>
    /// Timestamp of the oldest entry, or null if empty.
    /// </summary>
    public DateTimeOffset? OldestTimestamp
    {
        get
        {
            lock (_lock)
            {
                if (_count == 0) return null;
                // Adding Length keeps the dividend non-negative, because C# % keeps the sign of
                // the left operand. With capacity 5, head 2 and count 5, this gives (2 - 5 + 5) %
                // 5 = 2.
                var oldestIndex = (_head - _count + _buffer.Length) % _buffer.Length;
                return _timestamps[oldestIndex];
            }
        }
    }

    /// <summary>
    /// Timestamp of the newest entry, or null if empty.
    /// </summary>
    public DateTimeOffset? NewestTimestamp
    {
        get
        {
            lock (_lock)
            {
                if (_count == 0) return null;
                // The newest entry sits just behind _head. With head 0 and capacity 5, this gives
                // (0 - 1 + 5) % 5 = 4.
                var newestIndex = (_head - 1 + _buffer.Length) % _buffer.Length;
                return _timestamps[newestIndex];
            }
        }
    }

    /// <summary>
    /// Add a new entry to the buffer. Overwrites the oldest entry if buffer is full.
    /// </summary>
    public void Add(T item, DateTimeOffset timestamp)
    {
        lock (_lock)
        {
            _buffer[_head] = item;
            _timestamps[_head] = timestamp;
            // _head always points at the next slot to write. Once the buffer is full, that slot
            // also holds the oldest entry, so the write overwrites it.
            _head = (_head + 1) % _buffer.Length;
            // Count stops at capacity. After that, each Add replaces the oldest entry instead of
            // growing the buffer.
            if (_count < _buffer.Length)
                _count++;
        }
    }

    /// <summary>
    /// Get all entries in chronological order (oldest first) within the retention window.
    /// Returns a snapshot — safe to enumerate without holding the lock.
    /// </summary>
    public IReadOnlyList<(DateTimeOffset Timestamp, T Value)> GetAll()
    {
        lock (_lock)
        {
            var result = new (DateTimeOffset, T)[_count];
            var startIndex = (_head - _count + _buffer.Length) % _buffer.Length;

            for (int i = 0; i < _count; i++)
            {
                var idx = (startIndex + i) % _buffer.Length;
                result[i] = (_timestamps[idx], _buffer[idx]);
            }

            return result;
        }
    }

    /// <summary>
    /// Get entries within a timestamp range, in chronological order.
    /// </summary>
    public IReadOnlyList<(DateTimeOffset Timestamp, T Value)> GetRange(
        DateTimeOffset from, DateTimeOffset to)
    {
        lock (_lock)
        {
            var results = new List<(DateTimeOffset, T)>();
            var startIndex = (_head - _count + _buffer.Length) % _buffer.Length;

            // This is a linear scan with no ordering assumption, so it is correct even if
            // timestamps arrived out of order.
            for (int i = 0; i < _count; i++)
            {
                var idx = (startIndex + i) % _buffer.Length;
                var ts = _timestamps[idx];
                if (ts >= from && ts <= to)
                    results.Add((ts, _buffer[idx]));
            }

            return results;
        }
    }

    /// <summary>
    /// Find the entry nearest to the target timestamp.
    /// Uses binary search since entries are chronologically ordered.
    /// </summary>
    public (DateTimeOffset Timestamp, T Value)? SeekToTimestamp(DateTimeOffset target)
    {
        // The binary search assumes entries were added in non-decreasing timestamp order. Add does
        // not enforce this.
        lock (_lock)
        {
            if (_count == 0) return null;

            // Convert to logical index space
            var startIndex = (_head - _count + _buffer.Length) % _buffer.Length;

            // Binary search in logical space
            int lo = 0, hi = _count - 1;
            // This is a lower-bound search. It ends on the first entry at or after target, or on
            // the last entry when every entry is earlier.
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                var physIdx = (startIndex + mid) % _buffer.Length;
                if (_timestamps[physIdx] < target)
                    lo = mid + 1;
                else
                    hi = mid;
            }

            // Check neighbors to find truly nearest
            var bestPhysIdx = (startIndex + lo) % _buffer.Length;
            var bestDiff = (_timestamps[bestPhysIdx] - target).Duration();

            // The entry just before the lower bound may be closer. A tie keeps the later entry
            // because the comparison is strict.
            if (lo > 0)
            {
                var prevPhysIdx = (startIndex + lo - 1) % _buffer.Length;
                var prevDiff = (_timestamps[prevPhysIdx] - target).Duration();
                if (prevDiff < bestDiff)
                    return (_timestamps[prevPhysIdx], _buffer[prevPhysIdx]);
            }

            return (_timestamps[bestPhysIdx], _buffer[bestPhysIdx]);
        }
    }

    /// <summary>
    /// Get the most recent N entries, in chronological order (oldest first).
    /// </summary>
    public IReadOnlyList<(DateTimeOffset Timestamp, T Value)> GetRecent(int count)
    {
        lock (_lock)
        {
            var available = Math.Min(count, _count);
            var result = new (DateTimeOffset, T)[available];

            for (int i = 0; i < available; i++)
            {
                var idx = (_head - available + i + _buffer.Length) % _buffer.Length;
                result[i] = (_timestamps[idx], _buffer[idx]);
            }

            return result;
        }
    }

    /// <summary>
    /// Clear the buffer. Resets to empty state.
    /// </summary>
    public void Clear()
    {
        // Stored values are not zeroed. They become unreachable because reads only walk _count
        // entries back from _head.
        lock (_lock)
        {
            _head = 0;
            _count = 0;
        }
    }

    /// <summary>
    /// Calculate the ring buffer capacity needed to hold at least 'retention' duration
    /// at the given probe interval. Rounds up to cover the full retention.
    /// </summary>
    public static int CalculateCapacity(TimeSpan retention, TimeSpan probeInterval)
    {
        // The result is rounded up. For example, 10 s retention at a 3 s interval gives 3.33,
        // which becomes 4 slots.
        return (int)Math.Ceiling(retention / probeInterval);
    }
}
