using System.Text.Json;
using Trail.Engine.Seed;

namespace Trail.Engine.Food
{
	/// <summary>Food records convert to and from JSON the same way the Seed
	/// records do, so the shape is the record. A record keeps JSON, Family and
	/// Path.</summary>
	public sealed class FoodBoard
	{
		public const string Source = "culitrail";

		public const string MealFamily = "meal";
		public const string EntryFamily = "mealEntry";
		public const string OrderFamily = "mealOrder";
		public const string DeliveryFamily = "mealDelivery";

		public static readonly JsonSerializerOptions Json = SeedFolder.Json;

		public IReadOnlyList<Meal> Meals { get; init; } = Array.Empty<Meal>();
		public IReadOnlyList<MealEntry> Entries { get; init; } = Array.Empty<MealEntry>();
		public IReadOnlyList<MealOrder> Orders { get; init; } = Array.Empty<MealOrder>();
		public IReadOnlyList<MealDelivery> Deliveries { get; init; } = Array.Empty<MealDelivery>();
		public IReadOnlyList<CompanyTerms> Companies { get; init; } = Array.Empty<CompanyTerms>();

		public static readonly FoodBoard Empty = new();

		/// <summary>Records for the food notes, each carrying its whole object as
		/// JSON; a plan note gives one record per entry. Companies are resolved
		/// beside the board, so only Meals, Entries, Orders and Deliveries pass
		/// through here.</summary>
		public static IReadOnlyList<FoodRecord> Records(IEnumerable<RawNote> notes)
		{
			var list = new List<FoodRecord>();

			// Notes are read in ordinal path order so the record list comes out the same for the
			// same notes.
			foreach (var note in notes.OrderBy(n => n.Path, StringComparer.Ordinal))
			{
				switch (FoodNotes.TypeOf(note))
				{
					case MealFamily:
						list.Add(new FoodRecord(MealFamily, note.Path, JsonSerializer.Serialize(FoodNotes.ReadMeal(note), Json)));
						break;
					case "mealPlan":
						// A plan note yields one record per entry, each under the entry's own path
						// rather than the note's.
						list.AddRange(FoodNotes.ReadPlan(note).Select(e => new FoodRecord(EntryFamily, e.Path, JsonSerializer.Serialize(e, Json))));
						break;
					case "order":
						list.Add(new FoodRecord(OrderFamily, note.Path, JsonSerializer.Serialize(FoodNotes.ReadOrder(note), Json)));
						break;
					case "delivery":
						list.Add(new FoodRecord(DeliveryFamily, note.Path, JsonSerializer.Serialize(FoodNotes.ReadDelivery(note), Json)));
						break;
				}
			}

			return list;
		}

		/// <summary>Rebuild the board from records, in the order the board keeps.
		/// Newest first for the orders and deliveries.</summary>
		public static FoodBoard From(IEnumerable<FoodRecord> records, IEnumerable<RawNote> companyNotes)
		{
			var list = records.ToList();

			IEnumerable<T> Of<T>(string family, Func<T, string, T> withPath)
			{
				foreach (var record in list.Where(r => r.Family == family))
				{
					var value = JsonSerializer.Deserialize<T>(record.Json, Json);
					// Records whose JSON reads as null are dropped; the stored path is put back on
					// each value after reading.
					if (value is not null) yield return withPath(value, record.Path);
				}
			}

			return new FoodBoard
			{
				Meals = Of<Meal>(MealFamily, (m, p) => m with { Path = p }).OrderBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
				Entries = Of<MealEntry>(EntryFamily, (e, p) => e with { Path = p }).OrderBy(e => e.Week, StringComparer.Ordinal).ThenBy(e => e.PersonTitle, StringComparer.Ordinal).ThenBy(e => e.Position).ToList(),
				Orders = Of<MealOrder>(OrderFamily, (o, p) => o with { Path = p }).OrderByDescending(o => o.OrderDate, StringComparer.Ordinal).ToList(),
				Deliveries = Of<MealDelivery>(DeliveryFamily, (d, p) => d with { Path = p }).OrderByDescending(d => d.DeliveryDate, StringComparer.Ordinal).ToList(),
				Companies = companyNotes.Where(n => FoodNotes.TypeOf(n) == "company").Select(FoodNotes.ReadCompany).ToList()
			};
		}

		public Meal? MealTitled(string? title) =>
			title is null ? null : Meals.FirstOrDefault(m => string.Equals(m.Title, title, StringComparison.OrdinalIgnoreCase));

		public CompanyTerms? CompanyTitled(string? title) =>
			title is null ? null : Companies.FirstOrDefault(c => string.Equals(c.Title, title, StringComparison.OrdinalIgnoreCase));

		/// <summary>The recipe's supplier: its own note first, else the company
		/// on the newest order line that names it.</summary>
		public string? SupplierOf(Meal meal) =>
			meal.SupplierTitle
			?? Orders
				.Where(o => o.CompanyTitle is not null && o.Selections.Any(s => s.Lines.Any(l => string.Equals(l.MealTitle, meal.Title, StringComparison.OrdinalIgnoreCase))))
				.OrderByDescending(o => o.OrderDate, StringComparer.Ordinal)
				.Select(o => o.CompanyTitle)
				.FirstOrDefault();

		public static decimal? LinesTotal(MealOrder order)
		{
			var lines = order.Selections.SelectMany(s => s.Lines).ToList();
			if (!lines.Any()) return null;
			// Discount and shipping apply once per order, after the line amounts are summed; with
			// no lines at all the result is null so Total falls back to the order's own price.
			return lines.Sum(LineAmount) - (order.Discount ?? 0) + (order.Shipping ?? 0);
		}

		public static decimal LineAmount(OrderLine line) =>
			(line.Price ?? 0) * Quantity(line) * (1 - (line.Discount ?? 0) / 100);

		public static decimal Quantity(OrderLine line) =>
			line.Quantity is > 0 and var quantity ? quantity : 1;

		public static decimal? Total(MealOrder order) => LinesTotal(order) ?? order.Price;

		public static decimal Portions(MealOrder order) =>
			order.Selections.Sum(s => s.Lines.Sum(Quantity));

		public IReadOnlyList<MealEntry> Week(string week, string person) =>
			Entries.Where(e => e.Week == week && string.Equals(e.PersonTitle, person, StringComparison.OrdinalIgnoreCase)).ToList();

		/// <summary>Everyone named in the plan, sorted.</summary>
		public IReadOnlyList<string> People =>
			Entries.Select(e => e.PersonTitle).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
	}
}
