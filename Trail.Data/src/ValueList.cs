using System.Collections.ObjectModel;

namespace Trail.Data;

/// <summary>A read-only list that equals another holding the same items in the same order, so records
/// carrying one (<see cref="StoredProducts"/>) compare by what they hold.</summary>
public sealed class ValueList<T>(IList<T> items) : ReadOnlyCollection<T>(items), IEquatable<ValueList<T>>
{
    public bool Equals(ValueList<T>? other) => other is not null && this.SequenceEqual(other);

    public override bool Equals(object? obj) => Equals(obj as ValueList<T>);

    public override int GetHashCode() => this.Aggregate(Count, (hash, item) => HashCode.Combine(hash, item));
}
