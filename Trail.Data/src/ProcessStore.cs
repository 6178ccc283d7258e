using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using Trail.Engine.Processes;

namespace Trail.Data;

/// <summary>
/// Processes inventory and their switches: group families,
/// process, ordered steps and links, the quick-link collection,
/// storage places and their observations.
/// </summary>
public static class ProcessStore
{
    /// <summary>
    /// The one database connected to the host.
    /// </summary>
    public const string Source = "app";

    /// <summary>
    /// Group family record.
    /// </summary>
    public const string GroupFamily = "processGroup";

    /// <summary>
    /// App Process record.
    /// </summary>
    public const string ProcessFamily = "process";

    /// <summary>
    /// Ordered step of one app process.
    /// </summary>
    public const string StepFamily = "processStep";

    /// <summary>
    /// Link on one step.
    /// </summary>
    public const string LinkFamily = "processLink";

    /// <summary>
    /// Quick collection entry.
    /// </summary>
    public const string QuickLinkFamily = "quickLink";

    /// <summary>
    /// Saved storage place.
    /// </summary>
    public const string PlaceFamily = "storagePlace";

    /// <summary>
    /// Storage place observation.
    /// </summary>
    public const string SeenFamily = "storagePlaceSeen";

    /// <summary>
    /// Quick-collection settings setting id.
    /// </summary>
    public const string QuickSetting = "processes.quickLinks";

    /// <summary>
    /// Owner naming setting id.
    /// </summary>
    public const string LabelsSetting = "processes.labels";

    /// <summary>
    /// Wide company logo setting id.
    /// </summary>
    public const string LogoWideSetting = "processes.logoWide";

    /// <summary>
    /// Square company logo setting id.
    /// </summary>
    public const string LogoSquareSetting = "processes.logoSquare";

    /// <summary>
    /// Plate switch setting id.
    /// </summary>
    public const string LogoPlateSetting = "processes.logoPlate";

    /// <summary>
    /// The list of every record family this store knows, in one place.
    /// </summary>
    static readonly string[] Families =
    [
        GroupFamily,
        ProcessFamily,
        StepFamily,
        LinkFamily,
        QuickLinkFamily,
        PlaceFamily,
        SeenFamily
    ];

    /// <summary>
    /// Named fields of one group family record.
    /// </summary>
    public static readonly string[] GroupFields =
        ["title", "order", "steps", "maxInputs", "maxOutputs"];

    /// <summary>
    /// Named fields of one app process record.
    /// </summary>
    public static readonly string[] ProcessFields =
        ["group", "title", "order", "maxInputs", "maxOutputs", "hidden"];

    /// <summary>
    /// Named fields of one process step record.
    /// </summary>
    public static readonly string[] StepFields = ["process", "title", "order"];

    /// <summary>
    /// Named fields of one process link record.
    /// </summary>
    public static readonly string[] LinkFields =
        ["step", "side", "title", "place", "path", "url", "order", "hidden"];

    /// <summary>
    /// Named fields of one quick-link record.
    /// </summary>
    public static readonly string[] QuickLinkFields =
        ["title", "place", "path", "url", "order"];

    /// <summary>
    /// Named fields of one storage place record.
    /// </summary>
    public static readonly string[] PlaceFields = ["name", "kind", "folder"];

    /// <summary>
    /// Named fields of one storage place observation.
    /// </summary>
    public static readonly string[] SeenFields =
        ["place", "device", "path", "state", "millis", "checked"];

    readonly struct Reader(JsonElement root)
    {
        /// <summary>
        /// Absent or non-string values read as "", and strings come back trimmed, so callers cannot
        /// tell a missing field from one holding only spaces.
        /// </summary>
        public string Str(string name) =>
            root.TryGetProperty(name, out JsonElement element)
                && element.ValueKind == JsonValueKind.String
            ? element.GetString()!.Trim()
            : "";

        public double Num(string name) =>
            root.TryGetProperty(name, out JsonElement element)
                && element.ValueKind == JsonValueKind.Number
            ? element.GetDouble()
            : 0;

        /// <summary>
        /// A number that is fractional or outside the int range gives null, the same as a missing
        /// field.
        /// </summary>
        public int? Int(string name) =>
            root.TryGetProperty(name, out JsonElement element)
                && element.ValueKind == JsonValueKind.Number
                && element.TryGetInt32(out int value)
            ? value
            : null;

        public IReadOnlyList<string> Strs(string name)
        {
            if (!root.TryGetProperty(name, out JsonElement element)
                || element.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            // Non-string entries, and strings that are empty after trimming, are dropped, so the
            // list can be shorter than the stored array.
            List<string> values = [];
            values.AddRange(
                from entry in element.EnumerateArray()
                where entry.ValueKind == JsonValueKind.String
                select entry.GetString()!.Trim()
                    into text
                where text.Length > 0
                select text);
            return values.AsReadOnly();
        }

        /// <summary>
        /// Only a literal true counts; false, absent or any other kind reads as false.
        /// </summary>
        public bool Bool(string name) =>
            root.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.True;

        /// <summary>
        /// The text is trimmed before parsing, and anything that is not a valid Guid gives null.
        /// </summary>
        public Guid? Id(string name) =>
            Guid.TryParse(Str(name), out Guid value) ? value : null;
    }

    /// <summary>
    /// Read the whole processes inventory: every record of
    /// the store's families, in stored order, with the
    /// quick-link settings and the owner naming.
    /// </summary>
    public static async Task<ProcessData> ReadAsync(
        this TrailDb db,
        CancellationToken cancel = default)
    {
        List<RecordRow> rows = await db.Records
            .AsNoTracking()
            .Where(r => Families.Contains(r.Family))
            .OrderBy(r => r.Id)
            .ToListAsync(cancel);
        List<ProcessGroup> groups = [];
        List<ProcessItem> processes = [];
        List<ProcessStep> steps = [];
        List<ProcessLink> links = [];
        List<QuickLink> quickLinks = [];
        List<StoragePlace> places = [];
        List<StoragePlaceSeen> seen = [];
        foreach (RecordRow row in rows)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(row.Json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                Reader r = new(document.RootElement);
                switch (row.Family)
                {
                    case GroupFamily:
                        // A group without steps has no template; its limits then mean nothing.
                        IReadOnlyList<string> titles = r.Strs("steps");
                        groups.Add(new ProcessGroup(row.Uid, r.Str("title"), r.Num("order"))
                        {
                            Template = titles.Count > 0
                                ? new GroupTemplate(titles, ProcessRules.Clamp(r.Int("maxInputs")), ProcessRules.Clamp(r.Int("maxOutputs")))
                                : null
                        });
                        break;
                    case ProcessFamily:
                        processes.Add(new ProcessItem(row.Uid, r.Id("group") ?? Guid.Empty, r.Str("title"), r.Num("order"),
                            ProcessRules.Clamp(r.Int("maxInputs")), ProcessRules.Clamp(r.Int("maxOutputs")), r.Bool("hidden")));
                        break;
                    case StepFamily:
                        steps.Add(new ProcessStep(row.Uid, r.Id("process") ?? Guid.Empty, r.Str("title"), r.Num("order")));
                        break;
                    case LinkFamily:
                        links.Add(new ProcessLink(row.Uid, r.Id("step") ?? Guid.Empty, ProcessRules.SideOf(r.Str("side")),
                            r.Str("title"), r.Id("place"), r.Str("path"), r.Str("url"), r.Num("order"), r.Bool("hidden")));
                        break;
                    case QuickLinkFamily:
                        quickLinks.Add(new QuickLink(row.Uid, r.Str("title"), r.Id("place"), r.Str("path"), r.Str("url"), r.Num("order")));
                        break;
                    case PlaceFamily:
                        places.Add(new StoragePlace(row.Uid, r.Str("name"), ProcessRules.KindOf(r.Str("kind")), r.Str("folder")));
                        break;
                    default:
                        seen.Add(new StoragePlaceSeen(row.Uid, r.Id("place") ?? Guid.Empty, r.Str("device"), r.Str("path"),
                            ProcessRules.StateOf(r.Str("state")), r.Int("millis") ?? 0, r.Str("checked")));
                        break;
                }
            }
            catch (JsonException)
            {
                // A record that is not valid JSON is left out rather than failing the page.
            }
        }

        return new ProcessData(groups, processes, steps, links, quickLinks, places, seen)
        {
            Quick = await QuickSettingsAsync(db, cancel),
            Labels = await LabelsAsync(db, cancel)
        };
    }

    /// <summary>
    /// Read the quick-link settings. Missing or bad input
    /// means the built-in defaults.
    /// </summary>
    public static async Task<QuickLinkSettings> QuickSettingsAsync(
        TrailDb db,
        CancellationToken cancel = default)
    {
        Guid uid = Mapping.SettingUid(QuickSetting);
        SettingRow? row = await db.Settings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Uid == uid, cancel);
        // A missing row is not an error: the defaults stand until the setting is first saved.
        if (row == null)
        {
            return QuickLinkSettings.Default;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(row.ValueJson);
            // Valid JSON that is not an object, such as the null that a cleared setting stores,
            // falls back to the defaults instead of failing.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return QuickLinkSettings.Default;
            }

            Reader reader = new(document.RootElement);
            QuickLinkSettings fallback = QuickLinkSettings.Default;

            // Unlike Reader.Bool, this keeps the default when the field is absent or not a
            // boolean, so a stored false is honoured while a missing key does not switch a
            // default-on option off.
            bool Flag(string name, bool fallback) =>
                document.RootElement.TryGetProperty(name, out JsonElement element)
                    && element.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? element.GetBoolean()
                    : fallback;

            // The max value goes through ClampQuick even when it is absent or not a 32-bit
            // integer, in which case it arrives as null.
            return new QuickLinkSettings(
                ProcessRules.ClampQuick(reader.Int("max")),
                Flag("onMap", fallback.OnMap),
                Flag("onProcess", fallback.OnProcess),
                Flag("onHome", fallback.OnHome));
        }
        catch (JsonException)
        {
            return QuickLinkSettings.Default;
        }
    }

    /// <summary>
    /// Build the stored quick-link settings document.
    /// </summary>
    public static JsonElement QuickSettingsValue(QuickLinkSettings settings) =>
        JsonSerializer.SerializeToElement(new
        {
            max = settings.Max,
            onMap = settings.OnMap,
            onProcess = settings.OnProcess,
            onHome = settings.OnHome
        });

    /// <summary>
    /// Read the owner naming setting. Missing means the
    /// built-in naming.
    /// </summary>
    public static async Task<ProcessLabels> LabelsAsync(
        TrailDb db,
        CancellationToken cancel = default)
    {
        Guid uid = Mapping.SettingUid(LabelsSetting);
        SettingRow? row = await db.Settings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Uid == uid, cancel);
        if (row == null)
        {
            return ProcessLabels.Default;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(row.ValueJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return ProcessLabels.Default;
            }

            Reader reader = new(document.RootElement);
            // The process name is read from the "process" key by way of the ProcessFamily
            // constant, which matches the key LabelsValue writes; changing either string alone
            // breaks the round trip.
            return ProcessLabels.Of(
                reader.Str(ProcessFamily),
                reader.Str("input"),
                reader.Str("output"));
        }
        catch (JsonException)
        {
            return ProcessLabels.Default;
        }
    }

    /// <summary>
    /// Build the stored naming document.
    /// </summary>
    public static JsonElement LabelsValue(ProcessLabels labels) =>
        JsonSerializer.SerializeToElement(new
        {
            process = labels.Process,
            input = labels.Input,
            output = labels.Output
        });

    /// <summary>
    /// Read all stored company graphics. Missing or invalid
    /// pixels mean no image.
    /// </summary>
    public static async Task<CompanyLogo> LogoAsync(
        TrailDb db,
        CancellationToken cancel = default)
    {
        // ToDictionary throws on duplicate keys, so the three setting names must keep mapping to
        // distinct uids.
        Dictionary<Guid, string> uids =
            new[] { LogoWideSetting, LogoSquareSetting, LogoPlateSetting }
                .ToDictionary(Mapping.SettingUid);

        List<SettingRow> rows = await db.Settings
            .AsNoTracking()
            .Where(s => uids.Keys.Contains(s.Uid))
            .ToListAsync(cancel);

        // The uid is rebuilt from the name here, so it must match the one used to build the query
        // filter; a name with no row yields null.
        string? Raw(string name) =>
            (from row in rows where row.Uid == Mapping.SettingUid(name) select row.ValueJson).FirstOrDefault();

        (byte[]? Data, string Name) Image(string name)
        {
            try
            {
                string? json = Raw(name);
                if (json == null)
                {
                    return (null, "");
                }

                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return (null, "");
                }

                Reader reader = new(document.RootElement);
                // A missing or non-string "data" field reads as an empty string, which decodes to
                // zero bytes rather than throwing, and the length check below then rejects it.
                byte[] data = Convert.FromBase64String(reader.Str("data"));
                // The bytes are kept only when LogoRules.Read accepts them, so a row holding valid
                // base64 of an unreadable image gives the same result as no row.
                return data.Length > 0 && LogoRules.Read(data) != null
                    ? (data, reader.Str("name"))
                    : (null, "");
            }
            catch (Exception ex) when (
                ex is JsonException or FormatException)
            {
                return (null, "");
            }
        }

        (byte[]? Data, string Name) wide = Image(LogoWideSetting);
        (byte[]? Data, string Name) square = Image(LogoSquareSetting);
        // The plate switch is stored as a bare JSON value, not an object, so it is read as raw
        // text.
        string? plateRaw = Raw(LogoPlateSetting);
        // Only the exact JSON literal true turns the plate on, after outer whitespace is trimmed;
        // a quoted "true", an object or a missing row all mean off.
        bool plate = plateRaw != null && plateRaw.Trim() == "true";
        return new CompanyLogo(
            wide.Data,
            wide.Name,
            square.Data,
            square.Name,
            plate);
    }

    /// <summary>
    /// Build a stored company-logo setting value. Null
    /// bytes mean unset.
    /// </summary>
    public static JsonElement LogoValue(string name, byte[]? bytes) =>
        bytes == null
            ? JsonSerializer.SerializeToElement<object?>(null)
            : JsonSerializer.SerializeToElement(new
            {
                name,
                data = Convert.ToBase64String(bytes)
            });
}
