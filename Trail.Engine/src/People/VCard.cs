/*
 * Parses vCard text into VCardEntry records and maps label keywords between Apple and vCard forms
 * and German display names. Read walks the properties yielded by Properties, collects those
 * between BEGIN:VCARD and END:VCARD, and hands each collected list to Card. Properties unfolds
 * continuation lines, splits name, group and parameters, and decodes quoted-printable values. Card
 * then turns the raw properties into names, a title, labelled details, a birthday, a photo and
 * categories, using Parts, Address, Birthday, Photo and the label helpers.
 */
namespace Trail.Engine.People;

public static class VCard
{
    /// <summary>
    /// URL properties whose value starts with this scheme are left out of the imported details.
    /// </summary>
    public const string AppScheme = "nodatrail:";

		/// <summary>
		/// A BEGIN:VCARD starts a fresh list and drops any unfinished one, so properties outside a
		/// BEGIN/END pair are ignored.
		/// </summary>
		public static IReadOnlyList<VCardEntry> Read(string text)
		{
			var entries = new List<VCardEntry>();
			List<Property>? card = null;
			foreach (var property in Properties(text))
			{
				if (property.Name == "BEGIN" && property.Value.Equals("VCARD", StringComparison.OrdinalIgnoreCase))
					card = [];
				else if (property.Name == "END" && property.Value.Equals("VCARD", StringComparison.OrdinalIgnoreCase))
				{
					// An END with no open card is skipped, and Card returns null for a card with
					// no usable title, so such cards add no entry.
					if (card is not null)
						if (Card(card) is { } entry) entries.Add(entry);
					card = null;
				}
				else
					card?.Add(property);
			}
			return entries;
		}

		/// <summary>
		/// The enumeration is lazy, so Read consumes each property as soon as its line group is
		/// parsed.
		/// </summary>
		static IEnumerable<Property> Properties(string text)
		{
			// CRLF is replaced before lone CR so that a Windows line break becomes one newline
			// rather than two.
			string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
			int i = 0;
			while (i < lines.Length)
			{
				string line = lines[i++];
				// Gefaltete Zeilen: Fortsetzung beginnt mit Leerzeichen oder Tabulator.
				while (i < lines.Length && lines[i].Length > 0 && lines[i][0] is '\t' or ' ')
					line += lines[i++][1..];
				// Blank lines and lines with no unquoted colon yield no property.
				if (line.Trim().Length == 0) continue;
				int colon = ValueStart(line);
				if (colon < 0) continue;
				string head = line[..colon], value = line[(colon + 1)..];
				string[] headParts = head.Split(';');
				// Without a dot the group stays null, and Card's label lookup depends on that.
				string name = headParts[0], group = null!;
				// The last dot splits the group from the name, so "item1.EMAIL" gives group
				// "item1" and name "EMAIL".
				int dot = name.LastIndexOf('.');
				if (dot > 0) { group = name[..dot]; name = name[(dot + 1)..]; }
				var parameters = headParts.Skip(1).Select(p =>
				{
					// A parameter without "=" gets an empty key, as in "TEL;CELL:…";
					// Property.Types treats it like a TYPE value.
					int equals = p.IndexOf('=', StringComparison.Ordinal);
					return equals < 0 ? ("", p.Trim()) : (p[..equals].Trim().ToUpperInvariant(), p[(equals + 1)..].Trim());
				}).ToList();
				// Alte QUOTED-PRINTABLE-Fassung aus älteren Adressbüchern: „=" am Zeilenende ist ein Weichumbruch.
				if (parameters.Any(p => p.Item2.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase)))
				{
					// Each trailing "=" is dropped and the next raw line is appended without
					// unfolding, until a line no longer ends in "=".
					for (; value.EndsWith('=') && i < lines.Length; value = value[..^1] + lines[i++]) { }
					value = QuotedPrintable(value);
				}
				// Names are upper-cased so that Card can compare them with plain ordinal equality.
				yield return new Property(group, name.Trim().ToUpperInvariant(), parameters, value);
			}
		}

		/// <summary>
		/// Colons inside double quotes belong to a parameter value, so the first unquoted colon
		/// marks the start of the value.
		/// </summary>
		static int ValueStart(string line)
		{
			bool quoted = false;
			for (int i = 0; i < line.Length; i++)
				if (line[i] == '"') quoted = !quoted;
				else if (line[i] == ':' && !quoted) return i;
			return -1;
		}

		// Quoted-Printable als UTF-8 lesen: „=C3=B6" wird zu „ö".
		static string QuotedPrintable(string value)
		{
			var bytes = new List<byte>();
			// Any character that is not an "=" plus two hex digits is kept as its UTF-8 bytes, so
			// decoded and literal text can mix in one value.
			for (int i = 0; i < value.Length; i++)
				if (value[i] == '=' && i + 2 < value.Length && byte.TryParse(value.AsSpan(i + 1, 2),
					System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte b))
				{ bytes.Add(b); i += 2; }
				else bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(value[i].ToString()));
			return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
		}

		/// <summary>
		/// Splits on an unescaped separator and unescapes as it goes: "\n" or "\N" becomes a
		/// newline and any other escaped character is taken literally. "Doe;John;;;" gives ["Doe",
		/// "John", "", "", ""].
		/// </summary>
		static List<string> Parts(string value, char separator = ';')
		{
			var parts = new List<string>(); var sb = new System.Text.StringBuilder();
			for (int i = 0; i < value.Length; i++)
				if (value[i] == '\\' && i + 1 < value.Length)
					{ sb.Append(value[i + 1] is 'N' or 'n' ? '\n' : value[i + 1]); i++; }
				else if (value[i] == separator) { parts.Add(sb.ToString()); sb.Clear(); continue; }
				else sb.Append(value[i]);
			// The last segment is always added, so the result has at least one element, even for
			// an empty value.
			parts.Add(sb.ToString());
			return parts;
		}

		/// <summary>
		/// Removes escapes but keeps semicolons: "a\;b;c" gives the parts "a;b" and "c", which are
		/// joined back to "a;b;c".
		/// </summary>
		static string Text(string value) => string.Join(";", Parts(value)).Trim();
		static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

			/// <summary>
			/// Only the first X-ABLABEL in each group counts, and group names are matched
			/// case-insensitively.
			/// </summary>
			static VCardEntry? Card(List<Property> card)
			{
				// Gruppierte Beschriftungen: „item1.EMAIL:…" plus „item1.X-ABLABEL:Privat".
				var labels = card.Where(p => p.Name == "X-ABLABEL" && p.Group is not null)
								 .GroupBy(p => p.Group!, StringComparer.OrdinalIgnoreCase)
								 .ToDictionary(g => g.Key, g => AppleLabel(Text(g.First().Value)), StringComparer.OrdinalIgnoreCase);
				// Field uses the first property with the given name, and yields null when that
				// property is blank.
				string? Field(string name) { var property = card.FirstOrDefault(p => p.Name == name); return property is null ? null : Blank(Text(property.Value)); }
				// An Apple group label takes precedence, and the TYPE parameters apply only when
				// that label is missing or empty.
				string Label(Property p) => p.Group is { } g && labels.TryGetValue(g, out var label) && label.Length > 0 ? label : TypeLabel(p.Types);
				var name = card.FirstOrDefault(p => p.Name == "N");
				// N lists the family name first and the given name second.
				var fields = name is null ? [] : Parts(name.Value);
				string? family = Blank(fields.ElementAtOrDefault(0));
				string? given  = Blank(fields.ElementAtOrDefault(1));
					var org = card.FirstOrDefault(p => p.Name == "ORG");
					string? organization = org is null ? null : Blank(Parts(org.Value).FirstOrDefault());
					// A card counts as an organisation when Apple or KIND says so, or when it has
					// no personal names, has an ORG value, and has an FN that is either absent or
					// equal to that ORG value.
					bool isOrg = card.Any(p => p.Name == "X-ABSHOWAS" && p.Value.Trim().Equals("COMPANY", StringComparison.OrdinalIgnoreCase))
								 || card.Any(p => p.Name == "KIND" && p.Value.Trim().Equals("org", StringComparison.OrdinalIgnoreCase))
								 || given is null && family is null && organization is not null
								   && !(Field("FN") is { } full && full != organization);
				// Details keep the order in which their properties appear in the card.
				var details = new List<ContactDetail>();
				foreach (var property in card)
				{
					switch (property.Name)
					{
						case "EMAIL" when Blank(Text(property.Value)) is { } mail:
							details.Add(new ContactDetail("email", Label(property), mail)); break;
						case "TEL" when Blank(Text(property.Value)) is { } tel:
							// A "tel:" prefix is removed, so "tel:+491234" is stored as "+491234".
							details.Add(new ContactDetail("phone", Label(property), tel.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ? tel[4..] : tel)); break;
						case "ADR":
							if (Address(Parts(property.Value)) is { Length: > 0 } address)
								details.Add(new ContactDetail("address", Label(property), address));
							break;
						case "URL" when Blank(Text(property.Value)) is { } url && !url.StartsWith(AppScheme, StringComparison.OrdinalIgnoreCase):
							details.Add(new ContactDetail("url", Label(property), url)); break;
						case "X-ABDATE" or "ANNIVERSARY":
							// Parameter keys are upper-cased, so the upper-case key finds the
							// omit-year value.
							if (Birthday(Text(property.Value), property.Param("X-APPLE-OMIT-YEAR")) is { } day)
								details.Add(new ContactDetail("date", property.Name == "ANNIVERSARY" && Label(property).Length == 0
									? "Jahrestag" : Label(property), day));
							break;
					}
				}
				// The title comes from FN first, then the joined given and family names, then the
				// organisation.
				string? title = Field("FN") ?? Blank(Contact.ShownName(given, family)) ?? organization;
				// Bei Firmen steht der Firmenname als Titel.
				if (isOrg && organization is not null) title = organization;
				// A card that has only an e-mail address is titled with its first address.
				title ??= details.FirstOrDefault(d => d.Kind == "email")?.Value;
			if (title is null) return null;
				var bday = card.FirstOrDefault(p => p.Name == "BDAY");
				return new VCardEntry
				{
					Kind = isOrg ? ContactKind.Organization : ContactKind.Person, Title = title,
					GivenName = isOrg ? null : given, FamilyName = isOrg ? null : family,
					Organization = isOrg ? null : organization, JobTitle = isOrg ? null : Field("TITLE"),
					Birthday = isOrg || bday is null ? null : Birthday(Text(bday.Value), bday.Param("X-APPLE-OMIT-YEAR")),
					Details = details, Note = Field("NOTE"),
					Photo = card.Where(p => p.Name == "PHOTO").Select(Photo).FirstOrDefault(p => p is not null),
					Categories = [.. card.Where(p => p.Name == "CATEGORIES")
								.SelectMany(p => Parts(p.Value, ','))
								.Select(c => c.Trim())
								.Where(c => c.Length > 0 && !c.Equals("myContacts", StringComparison.OrdinalIgnoreCase)
										 && !c.Equals("starred", StringComparison.OrdinalIgnoreCase))
								.Distinct(StringComparer.CurrentCultureIgnoreCase)]
				};
			}

	/// <summary>
	/// Accepts a base64 data URI, or a value with a B or BASE64 parameter, and returns the image
	/// re-encoded as compact base64; anything else yields null.
	/// </summary>
	static string? Photo(Property p)
	{
		string value = p.Value.Trim();
		if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
		{
			int comma = value.IndexOf(',', StringComparison.Ordinal);
			if (comma < 0 || !value[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
			value = value[(comma + 1)..];
		}
		else if (!p.Parameters.Any(x => x.Item2.Equals("b", StringComparison.OrdinalIgnoreCase)
			|| x.Item2.Equals("BASE64", StringComparison.OrdinalIgnoreCase))) return null;
		// Line folding can leave whitespace inside the base64 text, so all of it is removed before
		// decoding.
		string base64 = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
		byte[] bytes = new byte[base64.Length];
		// Decoded bytes never exceed the length of the text, so the buffer is large enough;
		// undecodable or empty data yields null.
		return base64.Length > 0 && Convert.TryFromBase64String(base64, bytes, out int written) && written > 0
			? Convert.ToBase64String(bytes, 0, written) : null;
	}

	// ADR-Felder: Postfach; Zusatz; Straße; Ort; Region; Postleitzahl; Land.
	static string? Address(List<string> parts)
	{
		string Part(int i) => parts.ElementAtOrDefault(i) ?? "";
		// The ADR order (post box, extended, street, city, region, postal code, country) is
		// reordered to the argument order of AddressLines.
		return AddressLines(Part(2), Part(1), Part(0), Part(5), Part(3), Part(4), Part(6));
	}

	// Setzt eine Adresse zeilenweise zusammen; leere Teile entfallen.
	public static string AddressLines(string street, string extended, string postBox, string postalCode, string city, string region, string country)
	{
		static string Clean(string? s) => (s ?? "").Trim();
		string[] lines = [Clean(street), Clean(extended), Clean(postBox),
			string.Join(" ", new[] { Clean(postalCode), Clean(city) }.Where(s => s.Length > 0)),
			Clean(region), Clean(country)];
		// Parts that contain newlines are split into separate lines. Street "Main St 1", city
		// "Springfield", postal code "12345" and country "Utopia" give "Main St 1\n12345
		// Springfield\nUtopia".
		return string.Join("\n", lines.SelectMany(l => l.Split('\n')).Select(l => l.Trim()).Where(l => l.Length > 0));
	}

		// Uhrzeit abschneiden; „--MMTT" ohne Jahr wird zu „--MM-TT".
		// Das Jahr 1604 oder X-APPLE-OMIT-YEAR kennzeichnen ein fehlendes Jahr.
		static string? Birthday(string value, string? omitYear)
		{
			string text = value.Trim();
			// Anything from a "T" onward is dropped, so "19850312T000000" becomes "19850312".
			int t = text.IndexOf('T', StringComparison.Ordinal);
			if (t > 0) text = text[..t];
			// Only the six-character "--MMDD" form is rewritten; other year-less forms go to
			// Birthdays.Parse unchanged.
			if (text.StartsWith("--", StringComparison.Ordinal)) return Birthdays.Parse(text.Length == 6 ? $"--{text[2..4]}-{text[4..6]}" : text, out _);
			// "19850312" gives "1985-03-12", but with omitYear "1985", or with the year 1604, it
			// gives "--03-12".
			if (DateTime.TryParseExact(text, ["yyyy-MM-dd", "yyyyMMdd"],
					System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day))
				return (omitYear == day.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) || day.Year == 1604)
					? $"--{day:MM}-{day:dd}" : day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
			// Text that neither format matches is left to Birthdays.Parse.
			return Birthdays.Parse(text, out _);
		}

	// Apples Standardbeschriftungen wie „_$!<Home>!$_" als deutsche Namen lesen;
	// unbekannte Schlüsselwörter bleiben ohne Klammerung stehen.
	public static string AppleLabel(string label)
		=> label.StartsWith("_$!<", StringComparison.Ordinal) && label.EndsWith(">!$_", StringComparison.Ordinal)
			? Standard(label[4..^4]) ?? label[4..^4] : label;

		/// <summary>
		/// Reverses AppleLabel for export: blank gives null, kind-limited names map only for their
		/// kind, "iPhone" stays plain, and any other label passes through.
		/// </summary>
		public static string? ToAppleLabel(string kind, string label) => label.Trim() switch
		{
			"" => null, "Privat" => "_$!<Home>!$_", "Arbeit" => "_$!<Work>!$_",
			"Mobil" when kind == "phone" => "_$!<Mobile>!$_",
			"iPhone" when kind == "phone" => "iPhone", "Haupt" when kind == "phone" => "_$!<Main>!$_",
			"Fax" when kind == "phone" => "_$!<HomeFAX>!$_", "Pager" when kind == "phone" => "_$!<Pager>!$_",
			"Homepage" when kind == "url" => "_$!<HomePage>!$_",
			"Schule" => "_$!<School>!$_",
			"Jahrestag" when kind == "date" => "_$!<Anniversary>!$_",
			"Andere" => "_$!<Other>!$_",
			var other => other
		};

		// Apple-Schlüsselwörter und vCard-TYPE-Werte auf deutsche Beschriftungen abbilden.
		static string? Standard(string word) => word.ToUpperInvariant() switch
		{
			"HOME" => "Privat", "WORK" => "Arbeit", "CELL" or "MOBILE" => "Mobil", "IPHONE" => "iPhone",
			"MAIN" => "Haupt", "HOMEFAX" or "WORKFAX" or "FAX" => "Fax",
			"PAGER" => "Pager", "HOMEPAGE" => "Homepage", "OTHER" => "Andere", "SCHOOL" => "Schule",
			"ANNIVERSARY" => "Jahrestag", _ => null
		};

		/// <summary>
		/// The first match in this priority order wins, so TYPE=CELL,HOME gives "Mobil". An empty
		/// string means no known type.
		/// </summary>
		static string TypeLabel(IEnumerable<string> types)
		{
			var list = types.ToList();
			foreach (var t in new[] { "IPHONE", "CELL", "FAX", "MAIN", "HOME", "WORK", "PAGER", "OTHER" })
				if (list.Contains(t) && Standard(t) is { } label) return label;
			return "";
		}

	/// <summary>
	/// Both "Mobil" and "iPhone" phone labels count as mobile numbers.
	/// </summary>
	public static bool IsMobile(ContactDetail detail) =>
		detail.Kind == "phone" && detail.Label is "Mobil" or "iPhone";
	public static bool IsFax(ContactDetail detail) => detail.Kind == "phone" && detail.Label == "Fax";

	private sealed record Property(string Group, string Name, IReadOnlyList<(string, string)> Parameters, string Value)
	{
		/// <summary>
		/// Values are upper-cased and stripped of quotes, and each comma-separated value counts
		/// separately, so TYPE="home,voice" yields HOME and VOICE.
		/// </summary>
		public IEnumerable<string> Types => Parameters.Where(p => p.Item1 is "TYPE" or "")
			.SelectMany(p => p.Item2.Split(',')).Select(t => t.Trim().Trim('"').ToUpperInvariant()).Where(t => t.Length > 0);
		/// <summary>
		/// Returns the value of the first parameter with this key; the key must be upper case, and
		/// a missing parameter yields null.
		/// </summary>
		public string? Param(string name) => Parameters.FirstOrDefault(p => p.Item1 == name).Item2;
	}
}
