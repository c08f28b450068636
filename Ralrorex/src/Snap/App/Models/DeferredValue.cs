using System.Collections;

namespace Ralrorex.Snap.App.Models;

/// <summary>One value handed on where a sequence is taken: it enumerates to just that value.</summary>
public sealed class DeferredValue<T>(T value) : IEnumerable<T>
{
    public T Value { get; } = value;

    public IEnumerator<T> GetEnumerator() { yield return Value; }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
