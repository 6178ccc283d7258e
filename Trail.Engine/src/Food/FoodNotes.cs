using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Trail.Engine.Seed;

namespace Trail.Engine.Food;

// Parses the vault's food notes into domain values: catalog meals, weekly
// meal plans, orders, deliveries and the supplier companies' terms. Every
// note reads its own frontmatter; the body is split into its description,
// reheating entries, notes and named sections.

/// <summary>The reads over the food domain. Stateless; every method is pure —
/// it maps one note's parsed frontmatter and Markdown body to domain records
/// and touches no file and no caller state.</summary>
public static partial class FoodNotes
{
    /// <summary>The <c>type</c> value of a meal note.</summary>
    public const string MealType = "meal";

    /// <summary>The <c>type</c> value of a meal plan note.</summary>
    public const string PlanType = "mealPlan";

    /// <summary>The <c>type</c> value of an order note.</summary>
    public const string OrderType = "order";

    /// <summary>The <c>type</c> value of a delivery note.</summary>
    public const string DeliveryType = "delivery";

    /// <summary>The <c>type</c> value of a company note.</summary>
    public const string CompanyType = "company";

    /// <summary>
    /// Reads one note's <c>type</c> value, or null when the note does not
    /// write the key or its frontmatter is no object.
    /// </summary>
    /// <param name="note">The note to read the type of.</param>
    public static string? TypeOf(RawNote note) => Str(note.Frontmatter, "type");

    /// <summary>
    /// Reads a <c>type: meal</c> note into a Meal. The image is the
    /// <c>image</c> property (a wiki-link unwrapped to its target) or else the
    /// first image embedded in the body; the title is the <c>title</c>
    /// property or else the note's title. Scalar properties read as text or
    /// numbers, multi-valued ones as lists, the nutrient tables as rows; the
    /// body supplies the description, reheating entries, notes and sections.
    /// </summary>
    /// <param name="note">The meal note to read.</param>
    public static Meal ReadMeal(RawNote note)
    {
        var fm = note.Frontmatter;
        var body = SplitBody(note.Body);
        // A blank frontmatter value falls through to the body's first
        // image; a link form unwraps to its target.
        var image = Link(Str(fm, "image")) is { } wiki ? wiki
            : Str(fm, "image") ?? FirstBodyImage(note.Body);
        return new Meal
        {
            Path = note.Path,
            Title = Str(fm, "title") ?? note.Title,
            Image = Blank(image),
            Description = body.Description,
            Servings = Num(fm, "servings"),
            ServingSize = Str(fm, "serving_size"),
            ReheatTime = Num(fm, "reheatTime"),
            ReheatTemp = Str(fm, "reheatTemp"),
            ReheatAppliance = Str(fm, "reheatAppliance"),
            // The supplier may be a wiki-link to a company note.
            SupplierTitle = LinkOrText(Str(fm, "supplier")),
            Line = Str(fm, "line"),
            Price = Num(fm, "price"),
            PriceCurrency = Str(fm, "priceCurrency"),
            Diet = Strings(fm, "diet"),
            Allergens = Strings(fm, "allergens"),
            Ingredients = Strings(fm, "ingredients"),
            Tags = Strings(fm, "tags"),
            CaloriesPer100g = Num(fm, "caloriesPer100g"),
            KjPer100g = Num(fm, "kjPer100g"),
            Macronutrients = Nutrients(fm, "macronutrients"),
            Micronutrients = Nutrients(fm, "micronutrients"),
            Calories = Num(fm, "calories"),
            Kj = Num(fm, "kj"),
            Protein = Num(fm, "protein"),
            Fat = Num(fm, "fat"),
            Carbs = Num(fm, "carbs"),
            Favorite = Bool(fm, "favorite") ?? false,
            LastEaten = Day(Str(fm, "lastEaten")),
            // The count is a whole number; a fraction typed into the field
            // is cut off.
            EatenCount = Num(fm, "eatenCount") is { } count ? (int)count : null,
            Reheating = body.Reheating,
            Notes = body.Notes,
            Sections = body.Sections,
            Created = Str(fm, "created"),
            Modified = Str(fm, "modified"),
        };
    }

    /// <summary>
    ///   <c>YYYY-Www</c> anywhere in a name or value, the week a plan
    /// belongs to when its own property is absent.
    /// </summary>
    [GeneratedRegex(@"(\d{4}-W\d{2})")]
    private static partial Regex WeekInName();

    /// <summary>
    /// Reads a <c>type: mealPlan</c> note into its MealEntry rows: the
    /// week falling back to <see cref="WeekInName"/> on the title, the
    /// person falling back to <see cref="PersonInName"/>, and each entry of
    /// the note's <c>entries</c> array in file order. A non-object entry is
    /// skipped; an entry without a meal or with an unknown day is skipped
    /// but still takes its position; a missing id is derived from day, slot
    /// and position.
    /// </summary>
    /// <param name="note">The meal plan note to read.</param>
    public static IReadOnlyList<MealEntry> ReadPlan(RawNote note)
    {
        var fm = note.Frontmatter;
        // The week property wins; otherwise the first YYYY-Www run anywhere in the title is used,
        // e.g. a title holding "2025-W07" gives week "2025-W07".
        var week = Str(fm, "week") ?? (WeekInName().Match(note.Title) is { Success: true } w
            ? w.Groups[1].Value : null);
        // A person written as a wiki-link unwraps to the linked note's base name, so it matches
        // the person note's title.
        var person = LinkOrText(Str(fm, "person")) ?? PersonInName(note.Title);
        // The week and the person are resolved before the frontmatter shape is checked, because
        // both can come from the title alone. Without a week or a person the whole plan reads as
        // no entries, even when the entries array is well formed.
        if (week is null || person is null || fm is not { ValueKind: JsonValueKind.Object } root ||
            !root.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
            return [];
        var result = new List<MealEntry>();
        var index = 0;
        foreach (var item in entries.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            // The entry key is "meal", the same text as MealType, not the note type.
            var mealValue = Str(item, MealType);
            var dayValue = Str(item, "day")?.ToLowerInvariant();
            var slotValue = Str(item, "slot")?.ToLowerInvariant();
            // A row with no meal, or with a day outside Weekdays.All, is dropped, but a missing
            // day is allowed and files the entry under the "queue" id prefix with an empty Day.
            if (mealValue is null || dayValue is not null && !Weekdays.All.Contains(dayValue))
            {
                // Counting the dropped row keeps the later positions and derived ids stable when a
                // broken row is fixed or removed. A non-object item, skipped above, never advances
                // the index.
                index++;        // a defective row still takes its position
                continue;
            }
            // A derived id has the form day-slot-position: an entry with day "mon", slot "lunch"
            // at position 2 gets "mon-lunch-2", and one with neither day nor slot at position 0
            // gets "queue-any-0". The id is lower-cased because day and slot were. Reordering rows
            // changes derived ids, but an explicit id survives.
            var entryId = Str(item, "id") ?? $"{dayValue ?? "queue"}-{slotValue ?? "any"}-{index}";
            result.Add(new MealEntry
            {
                Path = note.Path + "#" + entryId,
                Week = week,
                PersonTitle = person,
                MealTitle = Link(mealValue),
                Label = Link(mealValue) is null ? mealValue : null,
                Day = dayValue ?? "",
                Slot = slotValue is not null && MealSlots.All.Contains(slotValue) ? slotValue : "",
                Eaten = Bool(item, "eaten"),
                Rating = Num(item, "rating") is { } r && r is >= 1 and <= 5 ? (int)r : null,
                Time = Str(item, "time"),
                Note = Blank(Str(item, "note")),
                Leftovers = Bool(item, "leftovers") ?? false,
                EntryId = entryId,
                Position = index,
                PlanPath = note.Path,
            });
            index++;
        }
        return result;
    }

    /// <summary>
    /// The third dash-delimited segment of a file name, or null when the
    /// name has fewer than four segments.
    /// </summary>
    /// <param name="title">The note title to take the segment from.</param>
    private static string? PersonInName(string title)
    {
        // With a title such as "2025-W07-Anna-plan", the split gives four parts and the third,
        // "Anna", is the person. A title of three or fewer dash parts yields null, which makes
        // ReadPlan return no entries unless the frontmatter names the person.
        var parts = title.Split('-');
        return parts.Length < 4 ? null : parts[2];
    }

    /// <summary>Cut an order note's title: the date and everything after
    /// it.</summary>
    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2})-(.+)$")]
    private static partial Regex OrderName();

    /// <summary>
    /// Reads a <c>type: order</c> note into a MealOrder. The title is cut by
    /// <see cref="OrderName"/>: the part after the date is the order number,
    /// the date is the fallback for <c>orderDate</c>. The selections come
    /// from a <c>selections</c> array of objects with a <c>person</c> and
    /// their lines (see <see cref="Lines"/>), or, when that array is absent,
    /// from every <c>selection{Person}</c> property holding plain meal
    /// titles. The company, dates, amounts and VAT read from the
    /// frontmatter; an absent or unreadable value leaves its field null.
    /// </summary>
    /// <param name="note">The order note to read.</param>
    public static MealOrder ReadOrder(RawNote note)
    {
        var fm = note.Frontmatter;
        // For a title of the form YYYY-MM-DD-rest, group 1 is the date and group 2 everything
        // after the dash. A title without that leading date leaves both the number and the date
        // fallback null.
        var cut = OrderName().Match(note.Title);
        // The picks: selections carries one object per person, each with
        // its person link and its own items; otherwise each
        // selection{Person} property lists that person's meals.
        var selections = new List<OrderSelection>();
        if (fm is { ValueKind: JsonValueKind.Object } root)
        {
            // When a selections array is present, the per-person selection{Person} properties are
            // never read, even if the note also has them. A selections value that is no array
            // falls through to those properties instead.
            if (root.TryGetProperty("selections", out var chosen) &&
                chosen.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in chosen.EnumerateArray())
                {
                    // An item that is not an object, or has no person, reads a null person through
                    // Str and is skipped. A person with an empty list of lines is still kept.
                    if (LinkOrText(Str(item, "person")) is not { } person)
                        continue;
                    selections.Add(new OrderSelection(person, Lines(item)));
                }
            }
            else
            {
                foreach (var prop in root.EnumerateObject())
                {
                    // "selection" is nine characters long, so index 9 is the first character after
                    // the prefix. The length check keeps that index in range. Requiring an
                    // upper-case letter there accepts "selectionAnna", giving person "Anna", while
                    // skipping a bare "selection" or "selections".
                    if (prop.Name.Length > 9 && prop.Name.StartsWith("selection", StringComparison.Ordinal) &&
                        char.IsUpper(prop.Name[9]))
                        selections.Add(new OrderSelection(prop.Name[9..],
                            [.. Texts(prop.Value).Select(m => new OrderLine(LinkOrText(m), null, null, null))]));
                }
            }
        }
        return new MealOrder
        {
            Path = note.Path,
            Title = note.Title,
            Number = cut.Success ? cut.Groups[2].Value : null,
            CompanyTitle = LinkOrText(Str(fm, CompanyType)),
            OrderDate = Day(Str(fm, "orderDate")) ?? (cut.Success ? cut.Groups[1].Value : null),
            DeliveryDate = Day(Str(fm, "deliveryDate")),
            Price = Num(fm, "price"),
            PriceCurrency = Str(fm, "priceCurrency"),
            Discount = Num(fm, "discount"),
            Shipping = Num(fm, "shipping"),
            VatRate = Num(fm, "vatRate"),
            VatAmount = Num(fm, "vatAmount"),
            Selections = selections,
            Created = Str(fm, "created"),
            Modified = Str(fm, "modified"),
        };
    }

    /// <summary>
    /// The selection's per-meal lines: the <c>items</c> list (objects with
    /// meal, price, quantity and discount, or plain titles) or the older
    /// <c>meals</c> list of plain titles.
    /// </summary>
    /// <param name="selection">The selection object to read.</param>
    private static IReadOnlyList<OrderLine> Lines(JsonElement selection)
    {
        // An items value that is no array is ignored in favour of the meals list. Within items, a
        // plain scalar becomes a line with no price, quantity or discount, and an object without a
        // meal is dropped.
        if (selection.TryGetProperty("items", out var items) &&
            items.ValueKind == JsonValueKind.Array)
            return [.. items.EnumerateArray()
                .Select(i => i.ValueKind != JsonValueKind.Object
                    ? LinkOrText(Text(i)) is { } text ? new OrderLine(text, null, null, null) : null
                    : Str(i, MealType) is { } meal ? new OrderLine(
                        LinkOrText(meal), Num(i, "price"), Num(i, "quantity"), Num(i, "discount")) : null)
                .OfType<OrderLine>()];
        // The meals list takes plain titles only; a bare string reads as a one-meal list through
        // Texts.
        if (selection.TryGetProperty("meals", out var meals))
            return [.. Texts(meals).Select(LinkOrText).OfType<string>()
                .Select(m => new OrderLine(m, null, null, null))];
        return [];
    }

    /// <summary>Reads a <c>type: delivery</c> note into a MealDelivery: the
    /// delivery date falls back to the title's leading ten characters; the
    /// order titles are read from the frontmatter <c>orders</c> list each via
    /// <see cref="LinkOrText"/>; the items are read from each <c>items</c>
    /// object — its <c>meal</c> via <see cref="LinkOrText"/> and its
    /// <c>quantity</c> via <see cref="Num"/> falling back to 1, skipping items
    /// without a meal — or from each plain string item as a quantity-1 item.
    /// An absent or non-object frontmatter, a title shorter than a date or any
    /// item without its meal contributes nothing rather than failing the
    /// read.</summary>
    /// <param name="note">The delivery note to read.</param>
    public static MealDelivery ReadDelivery(RawNote note)
    {
        var fm = note.Frontmatter;
        var items = new List<DeliveryItem>();
        if (fm is { ValueKind: JsonValueKind.Object } root &&
            root.TryGetProperty("items", out var listed))
        {
            if (listed.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in listed.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        // An object item without a meal is skipped whole, even if it carries a
                        // quantity. An unreadable quantity counts as one.
                        if (LinkOrText(Str(item, MealType)) is { } title)
                            items.Add(new DeliveryItem(title, Num(item, "quantity") ?? 1m));
                        continue;
                    }
                    // A non-scalar item inside the list, such as a nested array, gives null text
                    // and is skipped.
                    if (LinkOrText(Text(item)) is { } bare)
                        items.Add(new DeliveryItem(bare, 1m));
                }
            }
        }
        return new MealDelivery
        {
            Path = note.Path,
            Title = note.Title,
            DeliveryDate = Day(Str(fm, "deliveryDate")) ??
                Day(note.Title.Length >= 10 ? note.Title[..10] : null),
            OrderTitles = [.. Strings(fm, "orders").Select(LinkOrText).OfType<string>()],
            Items = items,
            Created = Str(fm, "created"),
        };
    }

    /// <summary>Reads a <c>type: company</c> note into a CompanyTerms: the
    /// note's title, the <c>currency</c>, <c>paymentMethod</c> and
    /// <c>invoiceTiming</c> properties, the <c>shippingFee</c> and
    /// <c>freeShippingFrom</c> amounts, the <c>lines</c> list and the
    /// reheating entries of the body. The <c>discountTable</c> is either an
    /// array of <c>{from, percent}</c> objects (or objects mapping an amount
    /// to a percentage) or one object mapping amounts to percentages; its
    /// rungs are sorted by their amount. Unreadable values leave the table
    /// empty or the field null rather than failing.</summary>
    /// <param name="note">The company note to read.</param>
    public static CompanyTerms ReadCompany(RawNote note)
    {
        var fm = note.Frontmatter;
        var rungs = new List<DiscountRung>();
        if (fm is { ValueKind: JsonValueKind.Object } root &&
            root.TryGetProperty("discountTable", out var table))
        {
            if (table.ValueKind == JsonValueKind.Array)
                foreach (var item in table.EnumerateArray())
                {
                    // Num reads null on a non-object item, so a scalar item adds no rung. An
                    // object with both from and percent gives exactly one rung. Any other object
                    // is read as amount-to-percent pairs, e.g. {"100": 5, "250": 10} gives rungs
                    // 100→5 and 250→10.
                    if (Num(item, "from") is { } bound && Num(item, "percent") is { } rate)
                        rungs.Add(new DiscountRung(bound, rate));
                    else if (item.ValueKind == JsonValueKind.Object)
                        foreach (var prop in item.EnumerateObject())
                            if (Number(prop.Name) is { } number && Number(Text(prop.Value)) is { } percent)
                                rungs.Add(new DiscountRung(number, percent));
                }
            else if (table.ValueKind == JsonValueKind.Object)
                foreach (var prop in table.EnumerateObject())
                    if (Number(prop.Name) is { } number && Number(Text(prop.Value)) is { } rate)
                        rungs.Add(new DiscountRung(number, rate));
        }
        return new CompanyTerms
        {
            Title = note.Title,
            Currency = Str(fm, "currency"),
            PaymentMethod = Str(fm, "paymentMethod"),
            InvoiceTiming = Str(fm, "invoiceTiming"),
            ShippingFee = Num(fm, "shippingFee"),
            FreeShippingFrom = Num(fm, "freeShippingFrom"),
            DiscountTable = [.. rungs.OrderBy(r => r.From)],
            Lines = Strings(fm, "lines"),
            Reheating = SplitBody(note.Body).Reheating,
        };
    }

    /// <summary>The reheating entries a note's Markdown body holds: the
    /// same section the recipe body and the company detail read.</summary>
    /// <param name="body">The Markdown source; any line-ending form read
    /// through <see cref="SplitBody"/>.</param>
    public static IReadOnlyList<Reheat> ReheatingOf(string body) => SplitBody(body).Reheating;

    /// <summary>A Markdown ATX heading: levels one through six, the closing
    /// hashes optional.</summary>
    [GeneratedRegex(@"^(#{1,6})\s+(.*?)\s*#*\s*$")]
    private static partial Regex Heading();

    // One "[name:: value]" inline field.
    [GeneratedRegex(@"\[(\w+)::\s*([^\]]*)\]")]
    private static partial Regex InlineField();

    /// <summary>
    /// Splits a note body. The text before the first heading, outside fenced
    /// code blocks and with its media embeds cut away, is the description.
    /// Under a reheating heading (<see cref="ReheatingHeadings"/>) each deeper
    /// heading opens a Reheat for that appliance, its inline
    /// <c>[temp::]</c>/<c>[time::]</c> fields read as the temperature and the
    /// time and whatever remains its note; the section ends at a heading of
    /// the same or a higher level or at a notes, reheating or other rendered
    /// heading. The notes heading's text up to the next heading is the notes,
    /// null when blank; every other heading gives a section with its text up
    /// to the next heading.</summary>
    /// <param name="body">The Markdown source; any line-ending form is
    /// tolerated (a carriage return before a newline is dropped).</param>
    private static Body SplitBody(string body)
    {
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var description = new StringBuilder();
        var reheating = new List<Reheat>();
        var sections = new List<NoteSection>();
        string? notes = null;
        var i = 0;
        // A heading inside a fenced code block is literal text.
        var fenced = false;
        while (i < lines.Length)
        {
            // A line starting with a fence toggles the state before the heading test, so headings
            // between the fences never end the description.
            if (lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal)) fenced = !fenced;
            // The description stops at the first heading outside a fence. Everything from there on
            // is read as headed sections.
            if (!fenced && Heading().IsMatch(lines[i])) break;
            if (!fenced) description.AppendLine(lines[i]);
            i++;
        }
        while (i < lines.Length)
        {
            // Each pass starts on a heading line: the description loop, the section scan and the
            // reheating loop all stop on a heading or at the end. Group 1 is therefore always
            // present, and its length is the level.
            var heading = Heading().Match(lines[i]);
            var level = heading.Groups[1].Length;
            var title = heading.Groups[2].Value.Trim();
            // The heading line is consumed here, and start marks the first line of its content.
            var start = ++i;
            if (Is(ReheatingHeadings, title))
            {
                // A reheating section is not one block: each deeper heading
                // opens its own entry for that appliance.
                string? appliance = null;
                var text = new List<string>();
                void Flush()
                {
                    // Text between the reheating heading and its first deeper heading has no
                    // appliance, and it is discarded.
                    if (appliance is null) return;
                    var raw = string.Join('\n', text).Trim();
                    string? temp = null, time = null;
                    // When a field appears twice, the last temp or time wins. The name is matched
                    // ignoring case, so [Temp::] counts too.
                    foreach (Match f in InlineField().Matches(raw))
                    {
                        if (f.Groups[1].Value.Equals("temp", StringComparison.OrdinalIgnoreCase))
                            temp = f.Groups[2].Value.Trim();
                        if (f.Groups[1].Value.Equals("time", StringComparison.OrdinalIgnoreCase))
                            time = f.Groups[2].Value.Trim();
                    }
                    // With every inline field cut out, what remains is the note, and an empty
                    // remainder becomes null.
                    var note = InlineField().Replace(raw, "").Trim();
                    reheating.Add(new Reheat(appliance, Blank(temp), Blank(time), Blank(note)));
                }
                var fencedInner = false;
                while (i < lines.Length)
                {
                    // The fence line itself is not added to the entry text, and headings inside
                    // the fence are kept as text.
                    if (lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal)) fencedInner = !fencedInner;
                    else if (!fencedInner)
                    {
                        if (Heading().Match(lines[i]) is { Success: true } h)
                        {
                            var inner = h.Groups[2].Value.Trim();
                            // A same-or-higher heading, or a known rendered, notes or reheating
                            // title, closes the section. Breaking without advancing i leaves that
                            // heading for the outer loop to read.
                            if (h.Groups[1].Length <= level || Is(OtherRendered, inner) ||
                                Is(NotesHeadings, inner) || Is(ReheatingHeadings, inner)) break;
                            Flush();
                            appliance = inner;
                            text.Clear();
                        }
                        else text.Add(lines[i]);
                    }
                    i++;
                }
                // The final appliance is flushed here, because only a following heading flushes
                // the ones before it.
                Flush();
                // i already points at the next heading or the end, so the generic section scan
                // must not run.
                continue;
            }
            while (i < lines.Length && !Heading().IsMatch(lines[i])) i++;
            // A heading followed directly by another heading gives an empty-text section.
            var section = string.Join('\n', lines[start..i]).Trim();
            // If several notes headings appear, the last one wins. A blank notes section reads as
            // null, while other sections keep their empty text.
            if (Is(NotesHeadings, title)) notes = Blank(section);
            else sections.Add(new NoteSection(title, section));
        }
        // Embeds are cut from the description after it is assembled, so a description holding only
        // an image reads as null.
        return new Body(Blank(StripEmbeds(description.ToString())), reheating, notes, sections);
    }

    /// <summary>Whether a heading title is one of the given names, ignoring
    /// case.</summary>
    /// <param name="names">The names to compare against.</param>
    /// <param name="title">The heading title.</param>
    private static bool Is(IEnumerable<string> names, string title) =>
        names.Any(n => string.Equals(n, title, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Description and Notes are null when blank; the two lists are empty, never null.
    /// </summary>
    private sealed record Body(string? Description, IReadOnlyList<Reheat> Reheating, string? Notes,
                               IReadOnlyList<NoteSection> Sections);

    /// <summary>
    /// The reheating section's titles: English first, then German.
    /// </summary>
    public static readonly IReadOnlyList<string> ReheatingHeadings = ["Reheating", "Aufwärmen"];

    /// <summary>
    /// The notes heading and its translation.
    /// </summary>
    public static readonly IReadOnlyList<string> NotesHeadings = ["Notes", "Notizen"];

    /// <summary>
    /// Rendered section titles that end a reheating section.
    /// </summary>
    private static readonly string[] OtherRendered =
        ["Eating History", "Essensverlauf", "Nutritional Information (Per 100g)",
         "Micronutrient Information (Per 100g)"];

    /// <summary>An embedded media reference: an Obsidian *![[picture.png]]*
    /// link or a *![alt](picture.png)* image.</summary>
    [GeneratedRegex(@"!\[\[([^\]|]+)(?:\|[^\]]*)?\]\]|!\[[^\]]*\]\(([^)\s]+)[^)]*\)")]
    private static partial Regex Embed();

    /// <summary>
    /// The first embedded media reference in a note body, for a recipe
    /// that carries its picture there instead of in the <c>image</c>
    /// property; an Obsidian wiki-link's target, a Markdown image's
    /// decoded target.
    /// </summary>
    private static string? FirstBodyImage(string? body)
    {
        // Group 1 holds an Obsidian embed's target, without its |size or |alias part. Group 2
        // holds a Markdown image's URL, without any title text after a space.
        var match = body is null ? null : Embed().Match(body);
        return match is not { Success: true } ? null
            : (match.Groups[1].Success ? match.Groups[1].Value
                : Uri.UnescapeDataString(match.Groups[2].Value)).Trim();
    }

    private static string StripEmbeds(string text) => Embed().Replace(text, "").Trim();

    /// <summary>A field holding an Obsidian link: <c>[[0-Indexes/Food]]</c>
    /// with the generated <c>"[[…]]"</c> YAML quoting and the body's own
    /// <c>![[path.jpg]]</c> image syntax both.</summary>
    [GeneratedRegex(@"^\s*!?\[\[([^\]|#^]+)(?:[#^][^\]|]*)?(?:\|[^\]]*)?\]\]\s*$")]
    private static partial Regex WikiLink();

    /// <summary>
    /// A frontmatter value that is a wiki-link, unwrapped to its
    /// target's base name — directories, the <c>.md</c> suffix, an
    /// <c>#anchor</c> or a <c>|alias</c> out; null for anything else.
    /// </summary>
    /// <param name="value">The raw text to unwrap.</param>
    public static string? Link(string? value)
    {
        // The whole value must be one link, with only spaces around it. A link embedded in longer
        // text reads as null.
        var match = value is null ? null : WikiLink().Match(value);
        if (match is not { Success: true }) return null;
        var target = match.Groups[1].Value.Trim();
        var slash = target.LastIndexOf('/');
        // Only the last path segment is kept, so "[[Recipes/Soup.md|Hot soup]]" gives "Soup", with
        // the alias discarded.
        if (slash >= 0) target = target[(slash + 1)..];
        return target.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            ? target[..^3] : target;
    }

    /// <summary>
    /// A frontmatter value that is either link form: the underlying title, or
    /// the text itself when there is no link.
    /// </summary>
    /// <param name="value">The raw value, or null when absent.</param>
    public static string? LinkOrText(string? value) => Link(value) ?? Blank(value);

    /// <summary>
    /// Every value that reaches the records is trimmed, and whitespace-only text counts as absent.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // The YYYY-MM-DD prefix of a date or date-time value, or null when the
    // first ten characters are no valid date.
    private static string? Day(string? value) =>
        value is { Length: >= 10 } && DateOnly.TryParseExact(value[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            ? value[..10] : null;

    /// <summary>
    /// A named property of a JSON object. A parent that is absent or not an
    /// object, an absent property or a null one reads as nothing rather than
    /// failing.
    /// </summary>
    /// <param name="parent">The object to read the property from, or null.</param>
    /// <param name="name">The property's name.</param>
    private static JsonElement? Prop(JsonElement? parent, string name) =>
        parent is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(name, out var value)
                 && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? value : null;

    /// <summary>
    /// A scalar rendered as plain text, or null for any non-scalar value.
    /// </summary>
    /// <param name="value">The JSON value to read as text.</param>
    private static string? Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",                           // A boolean YAML scalar
        JsonValueKind.False => "false",                         // likewise
        _ => null,
    };

    /// <summary>The text form of a named property, blank and missing alike as null.</summary>
    /// <param name="parent">The object to read the property from, or null.</param>
    /// <param name="name">The property's name.</param>
    private static string? Str(JsonElement? parent, string name) =>
        Prop(parent, name) is { } value ? Blank(Text(value)) : null;

    /// <summary>
    /// A number in invariant spelling — a leading sign, a decimal point and
    /// an exponent allowed — or null. Apostrophes used as group separators
    /// are dropped first.
    /// </summary>
    /// <param name="text">The text to parse, or null.</param>
    private static decimal? Number(string? text) => decimal.TryParse((text ?? "").Trim().Replace("'", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// Numbers may be written as YAML numbers or as strings: "1'250.50" reads as 1250.50. A comma
    /// decimal such as "12,5" does not parse and reads as null.
    /// </summary>
    private static decimal? Num(JsonElement? parent, string name) =>
        Number(Str(parent, name));

    /// <summary>A boolean YAML scalar, an absent one as null — also a
    /// word spelled out so a hand-written toggle stays readable.</summary>
    /// <param name="parent">The object to read the property from, or null.</param>
    /// <param name="name">The property's name.</param>
    private static bool? Bool(JsonElement? parent, string name) =>
        Prop(parent, name) is { } value ? value.ValueKind switch
        {
            JsonValueKind.True => true,                 // A boolean YAML scalar
            JsonValueKind.False => false,
            JsonValueKind.String => value.GetString()?.Trim().ToLowerInvariant() switch
                // a word spelled out = a hand-written toggle.
            {
                "true" or "yes" => true,
                "false" or "no" => false,
                _ => null,
            },
            _ => null,
        } : null;

    /// <summary>A value as its list of scalars: an array yields its
    /// text scalars (skipping nulls and nested values), a text scalar a
    /// one-item list, a defective read an empty one.</summary>
    /// <param name="value">The JSON value to read items from.</param>
    private static IEnumerable<string> Texts(JsonElement value) =>
        value.ValueKind is JsonValueKind.Array
            ? value.EnumerateArray().Select(Text).OfType<string>().Select(t => t.Trim())
                .Where(t => t.Length > 0)
            : Text(value) is { } text && text.Trim().Length > 0
                ? [text.Trim()]
                : [];

    /// <summary>A multi-valued property as its items, in file order.</summary>
    /// <param name="parent">The object to read the property from, or null.</param>
    /// <param name="name">The property's name.</param>
    private static IReadOnlyList<string> Strings(JsonElement? parent, string name) =>
        Prop(parent, name) is { } value ? [.. Texts(value)] : [];

    /// <summary>A nutrient table (the <c>macronutrients</c>/<c>micronutrients</c>
    ///   arrays) of <c>{name, unit?, value}</c> objects. Every item with a
    ///   name reads as name, unit and value, blank texts and missing keys as
    ///   null; nameless items are skipped; a property that is no array reads
    ///   as an empty table.</summary>
    /// <param name="parent">The object to read the property from, or null.</param>
    /// <param name="name">The property's name.</param>
    private static IReadOnlyList<Nutrient> Nutrients(JsonElement? parent, string name) =>
        Prop(parent, name) is { ValueKind: JsonValueKind.Array } value
            ? [.. value.EnumerateArray()
                .Where(n => n.ValueKind == JsonValueKind.Object && Str(n, "name") is not null)
                .Select(n => new Nutrient(Str(n, "name"), Str(n, "unit"), Num(n, "value")))]
            : [];
}
