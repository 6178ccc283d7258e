namespace Trail.Engine.Tests;

// The engine's own test (Trail.Engine/src/Tests) is written as [Test] with
// `await Assert.That(actual).IsEqualTo(expected)` / `.IsEquivalentTo(items)`; these let it run under xunit.
public sealed class TestAttribute : Xunit.FactAttribute;

internal static class Assert
{
    public static Subject<T> That<T>(T actual) => new(actual);

    public readonly record struct Subject<T>(T Actual)
    {
        public Task IsEqualTo(T expected)
        {
            Xunit.Assert.Equal(expected, Actual);
            return Task.CompletedTask;
        }
    }

    public static Task IsEquivalentTo<TItem>(this Subject<IEnumerable<TItem>> subject, IEnumerable<TItem> expected)
    {
        Xunit.Assert.Equal(expected.Order(), subject.Actual.Order());
        return Task.CompletedTask;
    }
}
