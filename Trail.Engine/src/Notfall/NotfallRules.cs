/*
 * Gives the fixed emergency-folder sections and user-defined areas stable keys and sort orders,
 * maps areas to folder names, and guesses an area and title from a file path. It also sorts
 * entries, lists files no entry refers to, and builds a printable sheet model. The list from Areas
 * is the input of the other area methods. Entries refer to areas by key, and AreaOf sends unknown
 * keys to the Papers section. Paths are compared after turning backslashes into slashes, stripping
 * leading slashes and applying Unicode form C.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Trail.Engine.Notfall;

public sealed record NotfallSheet(string Title, string Subtitle, IReadOnlyList<NotfallSheetSection> Sections, string Footer);

public sealed record NotfallSheetSection(string Heading, IReadOnlyList<NotfallSheetEntry> Entries);

public sealed record NotfallSheetEntry(string Title, IReadOnlyList<string> Lines);

public static class NotfallRules
{
	public const string SheetFile = "Notfallmappe.pdf";

	/// <summary>
	/// The default arm covers Papers and any other enum value, so both yield "papers".
	/// </summary>
	public static string Key(NotfallSection section) => section switch
	{
		NotfallSection.First => "first",
		NotfallSection.Call => "call",
		NotfallSection.Care => "care",
		NotfallSection.Insurance => "insurance",
		NotfallSection.Money => "money",
		NotfallSection.Access => "access",
		_ => "papers",
	};

	/// <summary>
	/// Format "D" gives a hyphenated GUID with a prefix, so custom keys cannot equal any fixed key.
	/// </summary>
	public static string Key(System.Guid area) => $"area:{area:D}";

	/// <summary>
	/// Enum value 0 gives 10 and value 1 gives 20; the gaps leave room to place custom areas
	/// between fixed ones.
	/// </summary>
	public static double OrderOf(NotfallSection section) => ((int)section + 1) * 10d;

	public static IReadOnlyList<NotfallArea> Areas(IEnumerable<NotfallCustomArea> custom, System.Func<NotfallSection, string> heading)
	{
		// When orders are equal, fixed sections come before custom areas, then areas are sorted by
		// title.
		return [.. System.Enum.GetValues<NotfallSection>()
			.Select(s => new NotfallArea(Key(s), heading(s), OrderOf(s), s, null))
			.Concat(custom.Select(c => new NotfallArea(Key(c.Uid), c.Title, c.Order, null, c.Uid)))
			.OrderBy(a => a.Order)
			.ThenBy(a => a.IsFixed ? 0 : 1)
			.ThenBy(a => a.Title, System.StringComparer.CurrentCultureIgnoreCase)];
	}

	/// <summary>
	/// If the list has no Papers area, First throws InvalidOperationException.
	/// </summary>
	public static NotfallArea AreaOf(IReadOnlyList<NotfallArea> areas, string key)
		=> areas.FirstOrDefault(a => a.Key == key) ?? areas.First(a => a.Fixed == NotfallSection.Papers);

	/// <summary>
	/// Returns an order just after the area keyed by after, using the list order of the areas. With
	/// orders 10 and 20, placing after 10 gives 15, after 20 gives 30, and an unknown key appends
	/// at last plus 10. The moving area is skipped so it is never compared with itself.
	/// </summary>
	public static double OrderAfter(IReadOnlyList<NotfallArea> areas, string after, System.Guid? moving = null)
	{
		var others = areas.Where(a => a.Uid is null || a.Uid != moving).ToList();
		var index = others.FindIndex(a => a.Key == after);
		if (index < 0)
		{
			return others.Count == 0 ? 10 : others[^1].Order + 10;
		}

		return index + 1 >= others.Count
			? others[index].Order + 10
			: (others[index].Order + others[index + 1].Order) / 2;
	}

	public static string Folder(NotfallArea area) => area.Fixed switch
	{
		NotfallSection.First => "Zuerst",
		NotfallSection.Call => "Anrufen",
		NotfallSection.Care => "Vorsorge",
		NotfallSection.Insurance => "Versicherungen",
		NotfallSection.Money => "Banken",
		NotfallSection.Access => "Zugänge",
		NotfallSection.Papers => "Unterlagen",
		_ => Clean(area.Title) is { Length: > 0 } title ? title : "Unterlagen",
	};

	/// <summary>
	/// Characters not allowed in file names and control characters become spaces, runs of spaces
	/// collapse, and edge dots and spaces are cut, so "a/b..." becomes "a b".
	/// </summary>
	public static string Clean(string title)
	{
		if (string.IsNullOrWhiteSpace(title)) return "";
		var cleaned = new string(title
			.Select(c => c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' || char.IsControl(c) ? ' ' : c)
			.ToArray());
		return string.Join(' ', cleaned.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
	}

	public static string SuggestedArea(string path, IReadOnlyList<NotfallArea> areas)
	{
		// Empty entries are kept, so a path with a leading slash has an empty first segment and
		// falls through to Papers.
		var first = path.Replace('\\', '/').Split('/')[0];
		// A custom area whose folder name matches wins over the fixed names, which are matched
		// case-sensitively below.
		var custom = areas.FirstOrDefault(a => !a.IsFixed && string.Equals(Folder(a), first, System.StringComparison.OrdinalIgnoreCase));
		if (custom != null) return custom.Key;
		return Key(first switch
		{
			"Versicherungen" => NotfallSection.Insurance,
			"Vorsorgeauftrag" or "Patientenverfügung" or "Testament" or "Vorsorge" => NotfallSection.Care,
			"Banken" => NotfallSection.Money,
			"Anrufen" => NotfallSection.Call,
			"Zuerst" => NotfallSection.First,
			"Zugänge" => NotfallSection.Access,
			_ => NotfallSection.Papers,
		});
	}

	public static string SuggestedTitle(string path, IReadOnlyList<NotfallArea> areas)
	{
		var parts = path.Replace('\\', '/').Split('/', System.StringSplitOptions.RemoveEmptyEntries);
		// With three or more parts the file's parent folder is the title, so "Banken/Konto/a.pdf"
		// gives "Konto".
		if (parts.Length >= 3) return parts[^2];
		if (parts.Length == 2)
		{
			var area = AreaOf(areas, SuggestedArea(path, areas));
			// "Vorsorgeauftrag/a.pdf" maps to Care, whose folder is "Vorsorge", so the title is
			// "Vorsorgeauftrag". "Banken/a.pdf" matches its folder and falls through to "a".
			if (!string.Equals(Folder(area), parts[0], System.StringComparison.OrdinalIgnoreCase) && area.Fixed != NotfallSection.Papers)
				return parts[0];
		}

		return Path.GetFileNameWithoutExtension(parts[^1]);
	}

	public static IReadOnlyList<NotfallEntry> Ordered(IEnumerable<NotfallEntry> entries, IReadOnlyList<NotfallArea> areas)
	{
		// Entries with unknown area keys resolve to Papers and sort with it.
		return [.. entries
			.OrderBy(e => areas.ToList().IndexOf(AreaOf(areas, e.Area)))
			.ThenBy(e => e.Order)
			.ThenBy(e => e.Title, System.StringComparer.CurrentCultureIgnoreCase)];
	}

	/// <summary>
	/// Keeps document-type files outside top-level bookkeeping and dot folders that no entry refers
	/// to, excluding the sheet itself. Matching ignores case and Unicode composition. Output is
	/// sorted ordinally.
	/// </summary>
	public static IReadOnlyList<string> Unclaimed(IEnumerable<string> files, IEnumerable<NotfallEntry> entries)
	{
		var claimed = new HashSet<string>(
			entries.SelectMany(e => e.DocumentPaths).Select(Normal),
			System.StringComparer.OrdinalIgnoreCase);
		string[] kept = [".pdf", ".jpg", ".jpeg", ".png", ".heic", ".doc", ".docx"];
		return [.. files
			.Select(f => f.Replace('\\', '/').TrimStart('/'))
			.Where(f => kept.Contains(Path.GetExtension(f).ToLowerInvariant()))
			.Where(f => f.Split('/')[0] is not ("changes" or "requests" or "agreement") && !f.Split('/')[0].StartsWith('.'))
			.Where(f => !f.Equals(SheetFile, System.StringComparison.OrdinalIgnoreCase))
			.Where(f => !claimed.Contains(Normal(f)))
			.Order(System.StringComparer.Ordinal)];
	}

	private static string Normal(string path)
	{
		var relative = path.Replace('\\', '/').TrimStart('/');
		try
		{
			// Form C makes composed and decomposed umlauts equal. Invalid Unicode makes Normalize
			// throw, so the raw path is used instead.
			return relative.Normalize(System.Text.NormalizationForm.FormC);
		}
		catch (System.ArgumentException)
		{
			return relative;
		}
	}

	public static NotfallSheet Sheet(IEnumerable<NotfallEntry> entries, IReadOnlyList<NotfallArea> areas, string title, string subtitle, string footer, (string Phone, string Email, string Location, string Documents) labels)
	{
		// GroupBy keeps first-seen order, so sections follow the area order. Areas with no entries
		// get no section.
		var sections = Ordered(entries, areas)
			.GroupBy(e => AreaOf(areas, e.Area))
			.Select(group => new NotfallSheetSection(group.Key.Title, [.. group.Select(entry =>
			{
				var lines = new List<string>();
				// Blank text lines are dropped, then labelled contact lines follow, then one line
				// per document.
				lines.AddRange(entry.Text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0));
				if (entry.Phone.Trim().Length > 0) lines.Add(labels.Phone + ": " + entry.Phone.Trim());
				if (entry.Email.Trim().Length > 0) lines.Add(labels.Email + ": " + entry.Email.Trim());
				if (entry.Location.Trim().Length > 0) lines.Add(labels.Location + ": " + entry.Location.Trim());
				lines.AddRange(entry.DocumentPaths.Select(p => labels.Documents + ": " + Normal(p)));
				return new NotfallSheetEntry(entry.Title, lines);
			})]));
		return new NotfallSheet(title, subtitle, [.. sections], footer);
	}
}
