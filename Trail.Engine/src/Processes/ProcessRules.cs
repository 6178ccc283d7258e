/*
 * Pure rules over an in-memory ProcessData snapshot. Map and View sort groups, processes, steps
 * and links into display order. The ordering helpers (OrderBetween, OrderAt, Moved, OrdersFor,
 * OrderAfter) compute fractional order values for inserts and drags without renumbering
 * neighbours. Limit checks compare per-step link counts with the process's input or output limit;
 * Clamp turns a missing or non-positive limit into DefaultLimit and caps other values at MaxLimit,
 * so null or 0 gives 6 and 25 gives 20. Removal and LinksOf only collect the ids to delete, and
 * nothing here changes the data. The remaining helpers tidy relative paths, join or split them
 * against a root folder, check link records, and map enums to and from their JSON words, with
 * unknown words falling back to a default member.
 */
using System.Text.RegularExpressions;
using Trail.Engine.Plan;
using Trail.Engine.Text;

namespace Trail.Engine.Processes;


/// <summary>見つめ処理（"目に映る処理"）の純粋な規則。Godot 非依存。</summary>
public static class ProcessRules
{
    /// <summary>1つの項目（ステップ・入力・出力）に入る子の既定の上限。</summary>
    public const int DefaultLimit = 6;

    /// <summary>上限の値として認める上限。</summary>
    public const int MaxLimit = 20;

    /// <summary>
    /// 地図（全体を見る）。グループを順序で並べ、その順に属する処理も順で返す。
    /// どのグループにも属さない処理は集め（Group は参照のない値を持ち得る）、
    /// そして捨てない。<paramref name="withHidden"/> が false なら隠しを外す。
    /// </summary>
    public static ProcessMap Map(ProcessData data, bool withHidden = false)
    {
        // Hidden processes are filtered once here, so the grouped lists and the loose list see the
        // same set.
        var shown = data.Processes
            .Where(p => withHidden || !p.Hidden)
            .ToList();
        // Every group is kept, even one with no shown processes, sorted by Order and then by
        // title, ignoring case in the current culture. Each group receives the shown processes
        // whose Group equals its Uid.
        var grouped = data.Groups
            .OrderBy(g => g.Order)
            .ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new MapGroup(
                g,
                Ordered(shown.Where(p => p.Group == g.Uid))))
            .ToList();
        // Membership is tested against all group ids, so a process that points at a missing group
        // goes to the loose list instead of being dropped.
        var known = data.Groups.Select(g => g.Uid).ToHashSet();
        var loose = Ordered(shown.Where(p => !known.Contains(p.Group)));
        return new ProcessMap(grouped, loose);
    }

    /// <summary>
    /// 詳しく（ひとつの処理の見つめ）。ステップを順に並べ、それぞれに入力と出力の線を
    /// 順に添える。<paramref name="withHidden"/> が false なら隠しの線を外す。
    /// </summary>
    public static ProcessView View(ProcessData data, ProcessItem process, bool withHidden = false)
    {
        // Only this process's steps are taken, and they are never filtered by Hidden; withHidden
        // affects only the links below.
        var steps = data.Steps
            .Where(s => s.Process == process.Uid)
            .OrderBy(s => s.Order)
            .ThenBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // 隠すのは線だけで、ステップは隠しの有無にかかわらず並べる。
        var bySteps = data.Links
            .Where(l => withHidden || !l.Hidden)
            .ToLookup(l => l.Step);
        // This projection is lazy and is enumerated once, when it is spread into the array for
        // ProcessView.
        var stepViews = steps.Select(step =>
        {
            // A lookup returns an empty sequence for a key it lacks, so a step with no visible
            // links gets empty input and output lists instead of failing.
            var links = bySteps[step.Uid].ToList();
            return new StepView(
                step,
                Ordered(links.Where(l => l.Side == LinkSide.Input)),
                Ordered(links.Where(l => l.Side == LinkSide.Output)));
        });
        return new ProcessView(process, [.. stepViews]);
    }

    /// <summary>
    /// 新しい処理グループのひな形。ひながた（<see cref="GroupTemplate"/>）にステップが
    /// あればそれを、無ければこのシステムの既定の流れと既定の上限を使う。
    /// </summary>
    public static GroupTemplate StartOf(ProcessGroup group, IReadOnlyList<string> defaultSteps)
    {
        // A null group yields a null template. A template with no steps is replaced as a whole, so
        // its stored limits are discarded too and both limits become DefaultLimit.
        var template = group?.Template;
        return template is { Steps.Count: > 0 }
            ? template
            : new GroupTemplate(defaultSteps, DefaultLimit, DefaultLimit);
    }

    /// <summary>すでに開いている処理のひながた。開いているところを変えない。</summary>
    public static GroupTemplate TemplateOf(ProcessData data, ProcessItem process)
    {
        // View hides only links, so every step of the process contributes its title, in the same
        // order the detailed view shows.
        var titles = View(data, process).Steps
            .Select(s => s.Step.Title)
            .ToList();
        // The process's limits are copied as stored, without Clamp.
        return new GroupTemplate([.. titles], process.MaxInputs, process.MaxOutputs);
    }

    /// <summary>項目（ステップ・入力・出力）に入る子の上限。</summary>
    public static int Limit(ProcessItem process, LinkSide side) =>
        side is LinkSide.Input ? process.MaxInputs : process.MaxOutputs;

    /// <summary>
    /// 上限の単一の決まり方。記録なし・0以下はすべて既定の値（<see cref="DefaultLimit"/>）、
    /// それより大きい値は <see cref="MaxLimit"/> までに抑える。
    /// </summary>
    public static int Clamp(int? limit) =>
        limit > 0 ? Math.Min(limit.Value, MaxLimit) : DefaultLimit;

    /// <summary>この項目にもう一つ加えてよいか（上限の内か）。</summary>
    public static bool CanAdd(ProcessData data, ProcessItem process, Guid step, LinkSide side) =>
        data.Links.Count(l => l.Step == step && l.Side == side) < Limit(process, side);

    /// <summary>処理にすでにある子のうち、上限（<paramref name="limit"/>）を超えているステップ。</summary>
    public static IReadOnlyList<ProcessStep> TooFull(
        ProcessData data, ProcessItem process, LinkSide side, int limit)
    {
        // The counts include hidden links and links of every process; the step filter below
        // narrows the result to this process. A step with no links gets 0 through
        // GetValueOrDefault.
        var counts = data.Links
            .Where(l => l.Side == side)
            .GroupBy(l => l.Step)
            .ToDictionary(g => g.Key, g => g.Count());
        // Only steps strictly above the limit are returned, so a step holding exactly limit links
        // passes. Sorting uses Order only, with no title tie-break.
        return [.. data.Steps
            .Where(s => s.Process == process.Uid
                        && counts.GetValueOrDefault(s.Uid) > limit)
            .OrderBy(s => s.Order)];
    }

    /// <summary>
    /// <paramref name="before"/> と <paramref name="after"/> の間の整列値。
    /// どちらも無いなら 1、後ろだけならその 1 つ手前、前だけならその次の整数。
    /// </summary>
    public static double OrderBetween(double? before, double? after) => (before, after) switch
    {
        (null, null) => 1,
        (null, double b) => b - 1,
        (double a, null) => Math.Floor(a) + 1,
        (double a, double b) => (a + b) / 2,
    };

    /// <summary>
    /// <paramref name="index"/> 番目の間（0は先頭の前、末尾は最後の後）の整列値。
    /// </summary>
    public static double OrderAt(IReadOnlyList<double> orders, int index)
    {
        // The index is clamped to 0..Count, so an out-of-range value becomes an insert at one end.
        // With orders [1, 2, 3], index 0 gives 0, index 1 gives 1.5, and index 3 or 99 gives 4; an
        // empty list gives 1.
        var i = Math.Clamp(index, 0, orders.Count);
        return OrderBetween(i > 0 ? orders[i - 1] : null, i < orders.Count ? orders[i] : null);
    }

    // ---- よく使う場所 ----

    /// <summary>よく使うものを <see cref="QuickLink.Order"/> 順に（見せる順）。</summary>
    public static IReadOnlyList<QuickLink> Quick(ProcessData data) =>
        [.. data.QuickLinks
            .OrderBy(q => q.Order)
            .ThenBy(q => q.Title, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>もう一つ加えてよいか（上限の内か）。</summary>
    public static bool CanAddQuick(ProcessData data) =>
        data.QuickLinks.Count < data.Quick.Max;

    /// <summary>
    /// よく使う枠の上限。記録なし・0以下は既定の値、それより大きい値は
    /// <see cref="MaxLimit"/> までに抑える。
    /// </summary>
    public static int ClampQuick(int? max) =>
        max > 0 ? Math.Min(max.Value, MaxLimit) : QuickLinkSettings.Default.Max;

    /// <summary>
    /// よく使うものを線の形にしたもの。どのステップにも属さない入力として、
    /// 隠しの印は持たない。
    /// </summary>
    public static ProcessLink AsLink(QuickLink quick) =>
        new(quick.Uid, Guid.Empty, LinkSide.Input,
            quick.Title, quick.Place, quick.Path, quick.Url, quick.Order, false);

    /// <summary>
    /// 処理を消すとき、いっしょに消すもの（それに入っているステップと、それらの
    /// ステップにつながる線）。
    /// </summary>
    public sealed record ProcessRemoval(IReadOnlyList<Guid> Steps, IReadOnlyList<Guid> Links);

    /// <summary>
    /// Collects the process's steps and every link attached to them. The process itself and links
    /// of other processes are not listed, so the caller removes the process record separately.
    /// </summary>
    public static ProcessRemoval Removal(ProcessData data, Guid process)
    {
        var steps = data.Steps
            .Where(s => s.Process == process)
            .Select(s => s.Uid)
            .ToList();
        // A hash set keeps the link scan linear in the number of links.
        var own = steps.ToHashSet();
        var links = data.Links
            .Where(l => own.Contains(l.Step))
            .Select(l => l.Uid)
            .ToList();
        return new ProcessRemoval(steps, [.. links]);
    }

    /// <summary>
    /// ステップを消すとき、いっしょに消す記録（そのステップにつながる線）。
    /// </summary>
    public static IReadOnlyList<Guid> LinksOf(ProcessData data, Guid step) => [.. data.Links
        .Where(l => l.Step == step)
        .Select(l => l.Uid)];

    // ---- ステップと線の並べ替え（〈ならべかえ〉） ----

    /// <summary>グループを消してよいか。中の処理があるグループは消さない。</summary>
    public static bool CanRemoveGroup(ProcessData data, Guid group) =>
        data.Processes.All(p => p.Group != group);

    /// <summary>
    /// 列の <paramref name="from"/> を <paramref name="to"/> へ動かしたあとの整列値。
    /// 他の値と重ならないよう、呼び出し側は <see cref="OrdersFor"/> で詰めておく。
    /// </summary>
    public static double Moved(IReadOnlyList<double> orders, int from, int to)
    {
        // Moving an item onto itself keeps its current value. from must be a valid index, because
        // orders[from] is read directly.
        if (from == to) return orders[from];
        // 抜いた列を挿入位置で抜いたのと同じ並び（Godot の MoveChild と同じ数え方）。
        var rest = orders.Where((_, i) => i != from).ToList();
        // to counts positions in the list with the moved item removed. With [1, 2, 3], moving 0 to
        // 2 leaves [2, 3] and gives 4; moving 2 to 0 leaves [1, 2] and gives 0; moving 0 to 1
        // gives 2.5, between 2 and 3.
        return OrderAt(rest, to);
    }

    /// <summary>列を <paramref name="count"/> 本に、重複のない整列値で返す（1,2,3…）。</summary>
    public static IReadOnlyList<double> OrdersFor(int count) =>
        [.. Enumerable.Range(1, count).Select(i => (double)i)];

    /// <summary>
    /// <paramref name="steps"/> の整列値の一番うしろのあとの整列値（ステップを足すとき）。
    /// ステップがひとつも無いなら先頭（1）。
    /// </summary>
    public static double OrderAfter(IEnumerable<ProcessStep> steps) =>
        OrderBetween(steps.Max(s => (double?)s.Order), null);

    // ---- 表示名 ----

    /// <summary>
    /// グループの表示名どうしの重複を見分ける鍵。<see cref="CaseFold.Fold"/> で折り、
    /// <paramref name="process"/> を添えると「グループ\n処理」の複合の鍵になる
    /// （表示名の中に改行はない）。
    /// </summary>
    public static string NameKey(string group, string? process = null) =>
        process is null ? CaseFold.Fold(group) : CaseFold.Fold(group) + "\n" + CaseFold.Fold(process);

    /// <summary>
    /// パスから表示名（ファイルの名前。末尾のスラッシュは無視し、最後の拡張子を除く）。
    /// <c>2026.5.6</c> のような途中のドットは残す。
    /// </summary>
    public static string TitleOf(string path)
    {
        // Both separators are accepted and trailing slashes are ignored, so a\b\report.v2.pdf/
        // gives report.v2.
        var parts = path.Replace('\\', '/').TrimEnd('/').Split('/');
        var file = parts[^1];
        // A dot at position 0 is not treated as an extension, so .env stays .env; a name without a
        // dot is returned whole.
        var dot = file.LastIndexOf('.');
        return dot > 0 ? file[..dot] : file;
    }

    // ---- ファイル ----

    /// <summary>
    /// 相対パスの見た目の整理（<c>a//b</c>→<c>a/b</c>、末尾のスラッシュ、<c>./</c>、
    /// 各部分の前後の空白）。区切りは / に揃える。
    /// <c>..</c>（段へ戻る）と ":"（A:/ のような書き方）はここでは扱えないので記録しない
    /// （null）。
    /// </summary>
    public static string? CleanPath(string path)
    {
        // Empty, whitespace-only and "." segments are dropped, so " ./a// b /" becomes "a/b". An
        // input made only of such segments becomes an empty string, not null.
        var parts = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p != ".")
            .ToList();
        // Any ".." segment, or a colon anywhere in a segment, rejects the whole path, so "C:/x"
        // and "a/../b" both give null.
        return parts.Any(p => p == ".." || p.Contains(':')) ? null : string.Join('/', parts);
    }

    /// <summary>
    /// ルートフォルダのパスとファイルの相対パスから絶対パス（元の file_data.gd/FileNaming と同じ）。
    /// <paramref name="separator"/> はルートの側から（原則 / ・Windows は \）。
    /// </summary>
    public static string? Join(string root, string path, char separator)
    {
        var clean = CleanPath(path);
        if (clean is null) return null;
        // Trailing separators are trimmed from the root, except for a one-character root and a
        // drive root such as C:\, which keep theirs. TrimEnd removes every trailing separator, not
        // just one.
        var trimmed = root.Length > 1 && root[^1] is '/' or '\\' && !(root.Length == 3 && root[1] == ':')
            ? root.TrimEnd('/', '\\')
            : root;
        // An empty cleaned path, such as "./", returns the root itself.
        if (clean.Length == 0) return trimmed;
        // No separator is added after a kept drive root, so Join with root C:\, path a/b and
        // separator \ gives C:\a\b, while root /data/ with path x/y and separator / gives
        // /data/x/y.
        var glue = trimmed.EndsWith('/') || trimmed.EndsWith('\\') ? "" : separator.ToString();
        return trimmed + glue + clean.Replace('/', separator);
    }

    /// <summary>
    /// 絶対パスからルートフォルダからの相対パス（使えなければ null）。
    /// NAS のマウントは大文字・小文字を見分けないので比べるときは見分けない。
    /// </summary>
    public static string? Relative(string root, string full, bool ignoreCase)
    {
        var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Both sides are normalized to forward slashes, with trailing ones removed, before they
        // are compared.
        var r = root.Replace('\\', '/').TrimEnd('/');
        var f = full.Replace('\\', '/').TrimEnd('/');
        // The root itself maps to the empty relative path.
        if (f.Equals(r, cmp)) return "";
        // Requiring a slash after the root stops /mnt/nas2/a from matching root /mnt/nas. With
        // root /mnt/nas and full path /mnt/nas/Docs/a.txt, the result is Docs/a.txt. CleanPath can
        // still return null for a ".." segment.
        return f.StartsWith(r + "/", cmp) ? CleanPath(f[(r.Length + 1)..]) : null;
    }

    /// <summary>
    /// 置き場のフォルダ（この端末での向き）。その端末の自分の記録が向きを持つなら
    /// それを（空は向きの無しと同じ）、無ければ共通の記録。
    /// </summary>
    public static string FolderOf(
        StoragePlace place, IReadOnlyDictionary<Guid, string> ownFolders) =>
        ownFolders.TryGetValue(place.Uid, out var own) && own.Trim().Length > 0
            ? own.Trim()
            : place.Folder.Trim();

    /// <summary>パスからの置き場の種類のあてずっぽう。</summary>
    public static PlaceKind GuessKind(string folder)
    {
        // Only Nas or Other is ever guessed. UNC paths, drive letters other than C, and paths
        // under /Volumes/ count as Nas; drive C and anything else count as Other.
        var f = folder.Trim();
        if (f.StartsWith(@"\\", StringComparison.Ordinal) || f.StartsWith("//", StringComparison.Ordinal))
            return PlaceKind.Nas; // UNC の共有
        if (f.Length >= 2 && f[1] == ':' && char.IsLetter(f[0]))
            return char.ToUpperInvariant(f[0]) == 'C' ? PlaceKind.Other : PlaceKind.Nas;
        if (f.StartsWith("/Volumes/", StringComparison.Ordinal))
            return PlaceKind.Nas;
        return PlaceKind.Other;
    }

    /// <summary>
    /// ウェブのアドレスか（http・https で、ホストのあるアドレス）。
    /// </summary>
    public static bool IsWebAddress(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https"
        && uri.Host.Length > 0;

    /// <summary>
    /// アプリのリンクか。アプリの中で開ける種類のリンクだけを認める。
    /// リンク先の存在は確かめない。
    /// </summary>
    public static bool IsAppAddress(string url) =>
        url.StartsWith("nodatrail:", StringComparison.Ordinal)
        && AppLink.Parse(url.Trim()) is { Kind: AppLinkKind.Screen or AppLinkKind.Link or AppLinkKind.Quick or AppLinkKind.Trip or AppLinkKind.Person };

    /// <summary>
    /// 線の記録の不具合の語。アドレスと置き場の両方があれば "both"、アドレスが
    /// 使えなければ "url"、置き場が無ければ "place"、パスが使えなければ "path"。
    /// 不具合が無ければ null。
    /// </summary>
    public static string? Problem(Guid? place, string path, string url)
    {
        // A whitespace-only url counts as absent. The checks run in a fixed order and the first
        // failure wins: both, then url, then place, then path. When a url is present, the path is
        // never checked.
        var hasUrl = url.Trim().Length > 0;
        if (hasUrl && place is not null) return "both";
        if (hasUrl)
            return IsWebAddress(url) || IsAppAddress(url.Trim()) ? null : "url";
        // For example, no url, a place and the path ../x pass this check, and the next line then
        // returns "path".
        if (place is null) return "place";
        return CleanPath(path) is null ? "path" : null;
    }

    // ---- 共通①②: JSON に書く語彙 ----

    /// <summary>
    /// 線の向きを JSON に書くときの語。
    /// </summary>
    public static string Word(LinkSide side) =>
        side is LinkSide.Input ? "input" : "output";

    /// <summary>置き場の種類の JSON の語。区切らない一語で書く。</summary>
    public static string Word(PlaceKind kind) => kind switch
    {
        PlaceKind.Nas => "nas",
        PlaceKind.OneDrive => "onedrive",
        PlaceKind.GoogleDrive => "googledrive",
        PlaceKind.ICloud => "icloud",
        _ => "other",
    };

    /// <summary>置き場の具合の JSON の語。区切らない一語で書く。</summary>
    public static string Word(PlaceState state) => state switch
    {
        PlaceState.Ok => "ok",
        PlaceState.Missing => "missing",
        _ => "timeout",
    };

    /// <summary>線のあつかいの JSON の語を戻す（忘れていたら入力、外れの値も入力）。</summary>
    public static LinkSide SideOf(string word) =>
        word == "output" ? LinkSide.Output : LinkSide.Input;

    /// <summary>置き場の種類の JSON の語を戻す（忘れていたらその他、外れの値もその他）。</summary>
    public static PlaceKind KindOf(string word) => word switch
    {
        "nas" => PlaceKind.Nas,
        "onedrive" => PlaceKind.OneDrive,
        "googledrive" => PlaceKind.GoogleDrive,
        "icloud" => PlaceKind.ICloud,
        _ => PlaceKind.Other,
    };

    /// <summary>置き場の具合の JSON の語を戻す（忘れていたらタイムアウト、外れの値もタイムアウト）。</summary>
    public static PlaceState StateOf(string word) => word switch
    {
        "ok" => PlaceState.Ok,
        "missing" => PlaceState.Missing,
        _ => PlaceState.Timeout,
    };

    /// <summary>
    /// Sorts by Order and then by title, ignoring case in the current culture. LINQ's OrderBy is
    /// stable, so items tied on both keys keep their input order.
    /// </summary>
    private static IReadOnlyList<ProcessItem> Ordered(IEnumerable<ProcessItem> items) =>
        [.. items
            .OrderBy(p => p.Order)
            .ThenBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// Applies the same ordering as the ProcessItem overload, to links.
    /// </summary>
    private static IReadOnlyList<ProcessLink> Ordered(IEnumerable<ProcessLink> links) =>
        [.. links
            .OrderBy(l => l.Order)
            .ThenBy(l => l.Title, StringComparer.CurrentCultureIgnoreCase)];
}
