using System.Text.Json;

namespace Trail.Sync;
/// <summary>The household's datasets — the postings, the tasks, the plan entries, the documents.
/// A change names only the fields it changed.</summary>
internal static class SyncEntities
{
    /// <summary>
    /// Keyed by each entity's Name with ordinal comparison, so a change must name its dataset in
    /// exact case; two entities sharing a name would make ToDictionary throw when this class is
    /// first touched.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ISyncEntity> All =
        new ISyncEntity[]
        {
            new PostingEntity(),
            new TaskEntity(),
            new EntryEntity(),
            new AccountEntity(),
            RecordEntity.Bill,
            RecordEntity.Purchase,
            RecordEntity.Recurring,
            RecordEntity.Budget,
            new BudgetLineEntity(),
            RecordEntity.Area,
            RecordEntity.Goal,
            RecordEntity.Project,
            RecordEntity.Resource,
            new ContactEntity(),
            RecordEntity.Trip,
            RecordEntity.Booking,
            RecordEntity.Country,
            RecordEntity.State,
            RecordEntity.City,
            RecordEntity.Place,
            RecordEntity.Vehicle,
            RecordEntity.Excursion,
            TripLineEntity.Stop,
            TripLineEntity.Night,
            TripLineEntity.Leg,
            new SettingEntity(),
            RecordEntity.Meal,
            RecordEntity.MealEntry,
            RecordEntity.MealOrder,
            RecordEntity.MealDelivery,
            RecordEntity.NoteText,
            RecordEntity.Receipts,
            RecordEntity.AccountStatements,
            RecordEntity.TaxYear,
            RecordEntity.Documents,
            RecordEntity.Notfall,
            RecordEntity.NotfallArea,
            RecordEntity.Safe,
            RecordEntity.HealthPerson,
            RecordEntity.HealthReading,
            RecordEntity.HealthMedication,
            RecordEntity.HealthDose,
            RecordEntity.HealthVisit,
            RecordEntity.Ticket,
            RecordEntity.TicketComment,
            RecordEntity.Defect,
            RecordEntity.DefectComment,
            RecordEntity.Calendar,
            RecordEntity.CalendarConnection,
            RecordEntity.ProcessGroup,
            RecordEntity.Process,
            RecordEntity.ProcessStep,
            RecordEntity.ProcessLink,
            RecordEntity.QuickLink,
            RecordEntity.StoragePlace,
            RecordEntity.StoragePlaceSeen,
            RecordEntity.ContactList,
            RecordEntity.RetirementPlan,
            RecordEntity.RetirementLine,
            RecordEntity.Product,
            RecordEntity.ProductOffer,
            RecordEntity.ShoppingList,
            RecordEntity.ShoppingItem,
        }.ToDictionary(e => e.Name, StringComparer.Ordinal);

    /// <summary>A value as it travels: the JSON the phone speaks, already typed right.</summary>
    public static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

    /// <summary>A string out of the value as it travels — a JSON null is null.</summary>
    public static string? Str(JsonElement value) =>
        value.ValueKind == JsonValueKind.Null ? null : value.GetString();

    /// <summary>The text a field must carry — an empty one if a caller sent it null.</summary>
    public static string Text(JsonElement value) => value.GetString() ?? "";
}
