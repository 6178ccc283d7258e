using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Trail.Data;
using Trail.Engine.Health;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// Das Blatt, mit dem ein Messwert angelegt oder geändert wird — je nach Art
/// eine andere Maske.
///
/// Felder sind **Text**, nicht Zahlen. Die Zahl wird beim Speichern gelesen
/// (<see cref="Readings"/>) und bei einem nicht lesbaren Wert *nicht*
/// abgelegt, sondern gesagt, welcher.
///
/// Ein neuer Messwert wird der ersten Person des Speichers zugeschrieben.
/// </summary>
public partial class HealthReadingEditor : EditSheet
{
    readonly HealthViewModel page;

    /// <summary>Der Messwert vor der Änderung; leer bei einem neuen.</summary>
    Reading? before;

    public HealthReadingEditor(HealthViewModel page)
    {
        this.page = page;
        // The empty key comes first, so index 0 is always "unknown" and can serve as the default
        // choice.
        GlucoseTimes = [
            new HealthChoice("", Loc.T("health.glucose.unknown")),
            .. Readings.GlucoseTimes.Select(t => new HealthChoice(t, HealthViewModel.GlucoseWhenText(t))),
        ];
    }

    /// <summary>Der geöffnete Messwert; leer, wenn ein neuer angelegt wird.</summary>
    [NotAnEdit]
    public Guid? Id { get; private set; }

    /// <summary>
    /// Kind and the other NotAnEdit properties are changed while opening, so they must not count as
    /// unsaved user edits.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPressure), nameof(IsBody), nameof(IsGlucose), nameof(Heading))]
    [property: NotAnEdit]
    public partial ReadingKind Kind { get; set; }

    /// <summary>Die Maske genau dieser Art — die anderen Felder bleiben leer.</summary>
    public bool IsPressure => Kind == ReadingKind.Pressure;
    public bool IsBody => Kind == ReadingKind.Body;
    public bool IsGlucose => Kind == ReadingKind.Glucose;

    /// <summary>Die Überschrift des Blattes, je nach Art.</summary>
    public string Heading => Kind switch
    {
        ReadingKind.Pressure => Loc.T("health.sheet.pressure"),
        ReadingKind.Body => Loc.T("health.sheet.body"),
        _ => Loc.T("health.sheet.glucose"),
    };

    [ObservableProperty]
    [property: NotAnEdit]
    public partial bool IsNew { get; set; }

    // ------------------------------------------------------------------ die Felder

    /// <summary>Der Tag; ohne ihn gibt es keinen Messwert.</summary>
    [ObservableProperty]
    public partial DateTime? Day { get; set; }

    /// <summary>Die Uhrzeit im Blatt — «7:05» wie «07:05».</summary>
    [ObservableProperty]
    public partial string Time { get; set; } = "";

    [ObservableProperty]
    public partial string Systolic { get; set; } = "";

    [ObservableProperty]
    public partial string Diastolic { get; set; } = "";

    [ObservableProperty]
    public partial string Pulse { get; set; } = "";

    /// <summary>Unregelmäßiger Herzschlag.</summary>
    [ObservableProperty]
    public partial bool Irregular { get; set; }

    /// <summary>Vorhofflimmern-Markierung.</summary>
    [ObservableProperty]
    public partial bool Afib { get; set; }

    [ObservableProperty]
    public partial string Weight { get; set; } = "";

    [ObservableProperty]
    public partial string BodyFat { get; set; } = "";

    [ObservableProperty]
    public partial string SkeletalMuscle { get; set; } = "";

    [ObservableProperty]
    public partial string VisceralFat { get; set; } = "";

    [ObservableProperty]
    public partial string RestingMetabolism { get; set; } = "";

    [ObservableProperty]
    public partial string Bmi { get; set; } = "";

    [ObservableProperty]
    public partial string BodyAge { get; set; } = "";

    [ObservableProperty]
    public partial string Glucose { get; set; } = "";

    /// <summary>Der Schlüssel des Zeitpunkts einer Glukosemessung; leer, wenn unbekannt.</summary>
    [ObservableProperty]
    public partial string GlucoseWhen { get; set; } = "";

    /// <summary>Die Zeitpunkte einer Glukosemessung zur Auswahl; der erste ist «unbekannt».</summary>
    public IReadOnlyList<HealthChoice> GlucoseTimes { get; }

    [ObservableProperty]
    public partial HealthChoice? GlucoseChoice { get; set; }

    /// <summary>
    /// A null choice maps to the empty key, which means "unknown".
    /// </summary>
    partial void OnGlucoseChoiceChanged(HealthChoice? value) => GlucoseWhen = value?.Key ?? "";

    [ObservableProperty]
    public partial string Note { get; set; } = "";

    /// <summary>Warum das Blatt (noch) nicht speichert.</summary>
    [ObservableProperty]
    [property: NotAnEdit]
    public partial string Message { get; set; } = "";

    /// <summary>Löschen erst nach Rückfrage.</summary>
    [ObservableProperty]
    [property: NotAnEdit]
    public partial bool IsConfirmingDelete { get; set; }

    /// <summary>Die letzte Messung derselben Art, als Hinweis im Blatt.</summary>
    [ObservableProperty]
    [property: NotAnEdit]
    public partial string LastHint { get; set; } = "";

    /// <summary>
    /// Woher der Messwert stammt, wenn er aus einer importierten Datei kommt;
    /// bei manuellen leer.
    /// </summary>
    [ObservableProperty]
    [property: NotAnEdit]
    public partial string SourceLine { get; set; } = "";

    // ------------------------------------------------------------------ Oeffnen

    /// <summary>Ein neuer Messwert, mit Tag und Uhrzeit von diesem Augenblick.</summary>
    public void OpenNew(ReadingKind kind, DateTimeOffset now)
    {
        Id = null;
        before = null;
        IsNew = true;
        Kind = kind;
        // Clear runs after Kind is set and before the fields are filled, so nothing from the
        // previously opened reading is left over.
        Clear();

        Day = now.Date;
        Time = now.ToString("HH:mm", Readings.Invariant);
        // Setting the choice also sets GlucoseWhen through OnGlucoseChoiceChanged, which Clear has
        // just emptied.
        GlucoseChoice = GlucoseTimes[0];

        // Der letzte Messwert derselben Art, wenn einer da ist.
        var last = page.Readings.FirstOrDefault(r => HealthViewModel.Is(r, kind));
        LastHint = last is null ? "" : Loc.T("health.sheet.last",
            kind switch
            {
                ReadingKind.Pressure => HealthViewModel.PressureText(last),
                ReadingKind.Body => HealthViewModel.BodyText(last, page.Person),
                _ => HealthViewModel.GlucoseText(last),
            },
            HealthViewModel.When(last));
        SourceLine = "";

        IsOpen = true;
    }

    /// <summary>Einen Messwert ändern; erhalten wird, was die Maske nicht kennt.</summary>
    public void Open(Reading reading, ReadingKind kind)
    {
        Id = reading.Id;
        before = reading;
        IsNew = false;
        Kind = kind;
        // Clear also resets Message and the delete confirmation from an earlier opening.
        Clear();

        var moment = reading.Moment;
        Day = moment.Date;
        Time = moment.ToString("HH:mm", Readings.Invariant);

        // Numbers are shown in the user's culture with up to three decimals, so 72.5 appears as
        // "72,5" in German; Readings.Typed has to read this form back.
        static string N(decimal? n) => n is null ? "" : n.Value.ToString("0.###", Loc.Culture);

        Systolic = N(reading.Systolic);
        Diastolic = N(reading.Diastolic);
        Pulse = N(reading.Pulse);
        Irregular = reading.Irregular;
        Afib = reading.Afib;

        Weight = N(reading.Weight);
        BodyFat = N(reading.BodyFat);
        SkeletalMuscle = N(reading.SkeletalMuscle);
        VisceralFat = N(reading.VisceralFat);
        RestingMetabolism = N(reading.RestingMetabolism);
        Bmi = N(reading.Bmi);
        BodyAge = N(reading.BodyAge);

        Glucose = N(reading.Glucose);
        // A stored key the list does not know falls back to "unknown" instead of leaving the
        // choice empty.
        GlucoseChoice = GlucoseTimes.FirstOrDefault(c => c.Key == reading.GlucoseWhen) ?? GlucoseTimes[0];

        Note = reading.Note;
        LastHint = "";
        SourceLine = reading.SourceName.Length > 0
            ? Loc.T("health.sheet.source", reading.SourceName)
            : "";

        IsOpen = true;
    }

    /// <summary>
    /// Alle Maskenfelder leeren — ohne dieses Leeren stuende in der Maske
    /// noch der Wert der vorigen Messung.
    /// </summary>
    void Clear()
    {
        Systolic = Diastolic = Pulse = "";
        Irregular = false;
        Afib = false;
        Weight = BodyFat = SkeletalMuscle = VisceralFat = RestingMetabolism = "";
        Bmi = BodyAge = Glucose = "";
        GlucoseChoice = null;
        GlucoseWhen = "";
        Note = "";
        Message = "";
        IsConfirmingDelete = false;
    }

    // ------------------------------------------------------------------ Lesen

    /// <summary>
    /// Den Messwert aus der Maske lesen — mit dem Grund, wenn der Tag fehlt
    /// oder ein Feld *gemeint, aber nicht zu lesen* ist. Beides geht nicht
    /// durch: ein unlesbarer Wert würde sonst *schweigend leer*, und dann hat
    /// der Nutzer eine Messung *ohne* Wert.
    /// </summary>
    /// <remarks>
    /// <b>Unbekanntes bleibt bei einer Korrektur erhalten</b>: was diese Maske
    /// nicht anzeigt, wird aus dem bisherigen Messwert übernommen, und nur die
    /// Felder der Maske werden neu geschrieben.
    /// </remarks>
    public (Reading? reading, string? whyNot) Read()
    {
        if (Day is not { } day)
            return (null, Loc.T("health.sheet.dayNeeded"));

        // The time is parsed with the invariant culture and accepts one or two hour digits with a
        // colon or a dot, so "7:05", "07:05" and "7.05" all read as 07:05; seconds or a trailing
        // "Uhr" are refused.
        if (!TimeOnly.TryParseExact(
                Time.Trim(), ["H:mm", "HH:mm", "H.mm", "HH.mm"], Readings.Invariant,
                DateTimeStyles.None, out var time))
            return (null, Loc.T("health.sheet.timeUnreadable"));

        var local = day.Date + time.ToTimeSpan();
        // The offset is the local zone's offset at that wall-clock moment, not the current one, so
        // a summer reading keeps its summer offset when saved in winter.
        var moment = new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));

        // Der erste Wert, der sich nicht lesen lässt, nennt den Grund.
        string? unreadable = null;
        // Every field of the kind is read even after a failure, but only the first unreadable one
        // sets the message, so the user sees one reason at a time.
        decimal? Number(string text, HealthValue value)
        {
            var number = Readings.Typed(text, out var readable);
            if (!readable && unreadable is null)
                unreadable = Loc.T("health.sheet.unreadable", HealthViewModel.ValueName(value));
            return number;
        }

        // A new reading goes to the first person of the store and is marked "manual"; every value
        // starts empty.
        var stored = before ?? new Reading(
            Guid.CreateVersion7(), HealthStore.FirstPerson, "", null, null, null, false, false, null, null, null, null, null, null, null, null, "", "", "", "", "manual", "");
        // Starting from the stored reading and changing only the fields of this form's kind keeps
        // everything the form does not show, such as the values of other kinds, the source and the
        // person.
        var reading = stored with
        {
            At = before is not null && Readings.Moment(before.At) == moment
                ? before.At
                : Readings.WriteMoment(moment),
            Note = Note.Trim(),
        };

        reading = Kind switch
        {
            ReadingKind.Pressure => reading with
            {
                Systolic = Number(Systolic, HealthValue.Systolic),
                Diastolic = Number(Diastolic, HealthValue.Diastolic),
                Pulse = Number(Pulse, HealthValue.Pulse),
                Irregular = Irregular,
                Afib = Afib,
            },
            ReadingKind.Body => reading with
            {
                Weight = Number(Weight, HealthValue.Weight),
                BodyFat = Number(BodyFat, HealthValue.BodyFat),
                SkeletalMuscle = Number(SkeletalMuscle, HealthValue.SkeletalMuscle),
                VisceralFat = Number(VisceralFat, HealthValue.VisceralFat),
                RestingMetabolism = Number(RestingMetabolism, HealthValue.RestingMetabolism),
                Bmi = Number(Bmi, HealthValue.Bmi),
                BodyAge = Number(BodyAge, HealthValue.BodyAge),
            },
            _ => reading with
            {
                Glucose = Number(Glucose, HealthValue.Glucose),
                GlucoseWhen = GlucoseWhen,
            },
        };

        // This check must come before the emptiness check, or an unreadable entry would be
        // reported as "no value" instead of naming the field.
        if (unreadable is not null)
            return (null, unreadable);

        // Eine Messung ohne einen einzigen Wert ihrer Art kommt nicht zustande.
        var values = Kind switch
        {
            ReadingKind.Pressure => reading.IsBloodPressure,
            ReadingKind.Body => reading.IsBody,
            _ => reading.IsGlucose,
        };
        // A reading passes only if at least one value of its own kind is set; values carried over
        // from another kind do not count.
        if (!values)
            return (null, Kind switch
            {
                ReadingKind.Pressure => Loc.T("health.sheet.pressureNeeded"),
                ReadingKind.Body => Loc.T("health.sheet.bodyNeeded"),
                _ => Loc.T("health.sheet.glucoseNeeded"),
            });

        return (reading, null);
    }

    // ------------------------------------------------------------------ Befehle

    [RelayCommand]
    async Task SaveAsync()
    {
        var (reading, whyNot) = Read();
        if (reading is null)
        {
            // Read returns a reason whenever it returns no reading; the fallback only keeps the
            // type non-null.
            Message = whyNot ?? "";
            return;
        }
        // The previous reading is passed along, so the page can tell a new reading from a
        // correction; a non-null answer keeps the sheet open with that reason.
        var why = await page.SaveAsync(reading, before);
        if (why is not null) Message = why;
        else IsOpen = false;
    }

    [RelayCommand]
    void Cancel() => Unsaved.Leave();

    [RelayCommand]
    void AskDelete() => IsConfirmingDelete = true;

    [RelayCommand]
    async Task DeleteAsync()
    {
        // For a new reading Id is null, so nothing is deleted and the sheet only closes.
        if (Id is { } id) await page.DeleteAsync(id);
        IsOpen = false;
    }
}
