namespace Ralrorex.Monitor.Core.Metrics;

/// <summary>
/// Fixed-capacity buffer that overwrites the oldest item once full.
/// </summary>
public sealed class RingBuffer<T>
{
    private readonly T[] _items;
    /// <summary>
    /// This stays 0 until the buffer first fills. After that it advances one slot per Add, wrapping
    /// at Capacity.
    /// </summary>
    private int _start; // index of the oldest item once the buffer is full

    public RingBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _items = new T[capacity];
    }

    public int Capacity => _items.Length;
    public int Count { get; private set; }

    public void Add(T item)
    {
        // While the buffer is filling, _start stays 0, so this writes slots 0, 1, 2 and so on in
        // order.
        if (Count < _items.Length)
        {
            _items[(_start + Count) % _items.Length] = item;
            Count++;
            return;
        }

        // Once full, the oldest slot is overwritten and becomes the newest. Example with capacity
        // 3 holding A,B,C: Add D gives D,B,C with _start 1, which reads in order as B,C,D.
        _items[_start] = item;
        _start = (_start + 1) % _items.Length;
    }

    /// <summary><paramref name="index"/> 0 is the oldest item, <see cref="Count"/> − 1 the newest.</summary>
    public T this[int index]
    {
        get
        {
            // The uint cast also rejects negative indexes, because they wrap to large values.
            if ((uint)index >= (uint)Count)
                throw new ArgumentOutOfRangeException(nameof(index));

            return _items[(_start + index) % _items.Length];
        }
    }

    /// <summary>
    /// With an empty buffer this returns default(T), so for value types it cannot be told apart
    /// from a stored default value.
    /// </summary>
    public T? Latest => Count == 0 ? default : this[Count - 1];

    public void Clear()
    {
        // Clearing the array drops references to old items, not only the count.
        Array.Clear(_items);
        _start = 0;
        Count = 0;
    }

    /// <summary>
    /// Copies the last <c>Min(Count, destination.Length)</c> items, oldest first, through
    /// <paramref name="selector"/>. Returns the number of items written.
    /// </summary>
    public int CopyTo(Span<double> destination, Func<T, double> selector)
    {
        int count = Math.Min(Count, destination.Length);
        // This skips the oldest items when the destination is smaller. Example: Count 10 with a
        // 4-slot span copies items 6 through 9.
        int offset = Count - count;

        for (int i = 0; i < count; i++)
        {
            destination[i] = selector(this[offset + i]);
        }

        return count;
    }
}
