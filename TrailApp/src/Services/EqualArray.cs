using System.Collections;

namespace TrailApp.Services;

/// <summary>
/// A read-only list that equals another holding the same items in the same order, so a record
/// carrying one compares by what it holds rather than by which list it is.
/// </summary>
public sealed class EqualArray<T>(IEnumerable<T> items) : IReadOnlyList<T>, IEquatable<EqualArray<T>>
{
    private readonly T[] _items = [.. items];

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Equals(EqualArray<T>? other) =>
        other is not null && _items.AsSpan().SequenceEqual(other._items, EqualityComparer<T>.Default);

    public override bool Equals(object? obj) => Equals(obj as EqualArray<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }
}
