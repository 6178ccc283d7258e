using System.Globalization;

namespace Trail.Engine.Ledger;

/// <summary>Numeric ranges that order the chart and pin accounts to kinds.</summary>
public sealed record NumberRange(int From, int To, AccountKind Kind);

/// <summary>A node of the account tree: a crumb with accounts and sub-groups. Groups nest by a
/// further slash; every account belongs to at most one group.</summary>
public sealed record AccountGroup(string Name, string Path, IReadOnlyList<Account> Accounts,
                                  IReadOnlyList<AccountGroup> Children);

public static class Chart
{
    public static readonly IReadOnlyList<NumberRange> DefaultNumberRanges =
    [
        new NumberRange(1000, 1999, AccountKind.Asset),
        new NumberRange(2000, 2999, AccountKind.Liability),
        new NumberRange(3000, 3999, AccountKind.Income),
        new NumberRange(4000, 5999, AccountKind.Expense),
    ];

    /// <summary>Kind for an account number under the given ranges; null when no range covers it.</summary>
    public static AccountKind? KindForNumber(int value, IReadOnlyList<NumberRange>? ranges = null)
    {
        // Ranges are scanned in order, so where ranges overlap the first match wins.
        foreach (var range in ranges ?? DefaultNumberRanges)
            if (value >= range.From && value <= range.To) return range.Kind;
        return null;
    }

    /// <summary>Account number to account; the first declaration wins on a repeat.</summary>
    public static IReadOnlyDictionary<int, Account> AccountsByNumber(IEnumerable<Account> accounts)
    {
        var map = new Dictionary<int, Account>();
        // TryAdd keeps the first account for a number; later repeats are dropped silently.
        foreach (var account in accounts) map.TryAdd(account.Number, account);
        return map;
    }

    private sealed class Node(string name, string path)
    {
        public string Name { get; } = name;
        public string Path { get; } = path;
        public List<Account> Accounts { get; } = [];
        public List<Node> Children { get; } = [];

        public AccountGroup Freeze()
        {
            // Children are frozen first so their lowest number covers their whole subtree.
            var sub = Children.Select(child => child.Freeze()).OrderBy(LowestNumber).ToList();
            return new AccountGroup(Name, Path, [.. Accounts.OrderBy(account => account.Number)], sub);
        }
    }

    /// <summary>The chart tree of one kind, built from the path slashes. The tree holds every
    /// account of the kind, no matter the number. Sub-groups are ordered by their lowest
    /// account number, accounts by their number.</summary>
    public static AccountGroup AccountTree(IEnumerable<Account> accounts, AccountKind kind)
    {
        var root = new Node("", "");
        foreach (var account in accounts.Where(account => account.Kind == kind))
        {
            var node = root;
            // An empty group puts the account on the root; a group such as "a//b" makes an
            // empty-named node.
            foreach (var segment in account.Group == "" ? Array.Empty<string>() : account.Group.Split('/'))
            {
                var path = node.Path == "" ? segment : node.Path + "/" + segment;
                // Children are matched by full path, not name, and reused so accounts sharing a
                // group prefix share nodes.
                var child = node.Children.Find(candidate => candidate.Path == path);
                if (child is null)
                {
                    child = new Node(segment, path);
                    node.Children.Add(child);
                }
                node = child;
            }
            node.Accounts.Add(account);
        }
        return root.Freeze();
    }

    /// <summary>The lowest account number in a group, its sub-groups included.</summary>
    public static int LowestNumber(AccountGroup group)
    {
        // A group with no accounts anywhere below it yields int.MaxValue, so such groups sort
        // last.
        var lowest = group.Accounts.Aggregate(int.MaxValue, (low, account) => Math.Min(low, account.Number));
        return group.Children.Aggregate(lowest, (low, child) => Math.Min(low, LowestNumber(child)));
    }

    /// <summary>Every account of a tree, own and nested.</summary>
    public static IReadOnlyList<Account> AccountsIn(AccountGroup group) =>
        [.. group.Accounts, .. group.Children.SelectMany(AccountsIn)];

    /// <summary>Account numbers that occur more than once.</summary>
    public static IReadOnlyList<int> DuplicateNumbers(IEnumerable<Account> accounts)
    {
        var seen = new HashSet<int>();
        // A sorted set lists each repeated number once, in ascending order, however often it
        // occurs.
        var found = new SortedSet<int>();
        foreach (var account in accounts)
            if (!seen.Add(account.Number)) found.Add(account.Number);
        return [.. found];
    }

    /// <summary>Accounts numbered off the rhythm of their kind and group: in a kind and group
    /// of three or more accounts, each account whose number lies more than twice the widest
    /// gap between the others below or above all of them.</summary>
    public static IReadOnlyList<Account> StrandedByNumber(IEnumerable<Account> accounts)
    {
        // Keys are kept in first-seen order so the group scan is stable; the result is ordered by
        // number in the end anyway.
        var keys = new List<string>();
        var groups = new Dictionary<string, List<Account>>();
        foreach (var account in accounts)
        {
            // Kind and group together form the key, so the same group name under two kinds is
            // judged apart.
            var key = account.Kind + " " + account.Group;
            if (!groups.TryGetValue(key, out var group))
            {
                groups[key] = group = [];
                keys.Add(key);
            }
            group.Add(account);
        }
        var found = new List<Account>();
        foreach (var group in keys.Select(key => groups[key]))
        {
            // With fewer than three accounts there is at most one other number, so there is no gap
            // to measure.
            if (group.Count < 3) continue;
            for (var at = 0; at < group.Count; at++)
            {
                var account = group[at];
                // The account itself is left out so an outlier cannot widen the gap it is measured
                // by. Example: others 4100, 4110, 4120 give widest 10 and limit 20, so 4150 is
                // kept but 4141 is not.
                var others = group.Where((_, index) => index != at).Select(m => m.Number).Order().ToList();
                var low = others[0];
                var high = others[^1];
                // Starts at 1 so equal numbers among the others still leave a limit of 2 rather
                // than 0.
                var widest = 1;
                for (var index = 1; index < others.Count; index++)
                    widest = Math.Max(widest, others[index] - others[index - 1]);
                var limit = widest * 2;
                if (account.Number < low - limit || account.Number > high + limit) found.Add(account);
            }
        }
        return [.. found.OrderBy(account => account.Number)];
    }

    /// <summary>A label for an account: number and title, the title alone when it is the number
    /// or begins with it followed by a space, dash, dot or underscore.</summary>
    public static string AccountLabel(Account account)
    {
        var title = TrimJs(account.Title);
        var number = account.Number.ToString(CultureInfo.InvariantCulture);
        if (title == number) return title;
        // The separator check stops a title like "10000 Cash" from passing as number 1000.
        if (title.StartsWith(number, StringComparison.Ordinal)
            && title.Length > number.Length && title[number.Length] is ' ' or '-' or '.' or '_')
            return title;
        return number + " " + title;
    }

    /// <summary>
    /// Whitespace is trimmed on both sides of the byte-order mark so a mark behind leading spaces
    /// is still removed.
    /// </summary>
    internal static string TrimJs(string text) => text.Trim().Trim('\uFEFF').Trim();
}

/// <summary>One kept line of a chart, answering its number and row.</summary>
public sealed record ChartLine(int Line, int Number, string Name, AccountKind Kind, string? Group = null,
                               string? Currency = null, string? Iban = null, string? BankAccount = null,
                               decimal? Opening = null, string? OpeningDate = null, string? Closed = null);

/// <summary>A chart problem, answering its line; 0 for the file as a whole.</summary>
public sealed record ChartProblem(int Line, string Code, string Text = "");
