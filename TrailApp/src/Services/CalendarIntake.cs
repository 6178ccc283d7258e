using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TrailApp.Localization;
using Trail.Data;
using Trail.Engine.Calendar;
using Trail.Sync;

namespace TrailApp.Services
{
    /// <summary>Puts a calendar's occurrences into the local plan — asking what is already there first, so
    /// a second visit updates rather than repeats.
    /// The content rules stay in the engine; this is the one place the
    /// reading and the writer are wired together.</summary>
    public static class CalendarIntake
    {
        public static async Task<IReadOnlyList<ImportLine>> PlanAsync(TrailDb db, Guid? calendar,
            IReadOnlyList<CalendarOccurrence> now, IReadOnlyList<CalendarOccurrence> before,
            IReadOnlyList<CalendarOccurrence>? cancelled = null, CancellationToken cancel = default)
        {
            // Only the days in question, and, when the file has a calendar, only entries of that calendar.
            var calendars = await Calendars.CalendarsAsync(db, cancel);
            // This file's own calendar, to check its own days against. With none, every entry
            // on those days is considered.
            var target = calendars.FirstOrDefault(c => c.Uid == calendar);
            // Days from current, previous and cancelled occurrences together, compared ordinally
            // as plain strings.
            var days = now.Select(o => o.Day).Concat(before.Select(o => o.Day)).Concat((cancelled ?? []).Select(o => o.Day)).ToHashSet(StringComparer.Ordinal);
            // Only the day filter runs in the database; the calendar match runs in memory because
            // it needs the loaded calendar list.
            var existing = (await db.PeriodEntries.AsNoTracking().Where(e => e.Day != null && days.Contains(e.Day)).ToListAsync(cancel))
                .Where(e => target is null || Calendars.Of(calendars, e.Kind, e.Calendar)?.Uid == target.Uid)
                .Select(e => new ExistingEntry(e.Uid, e.Day, e.Start, e.Text, e.Attendance, e.End, e.PlaceTitle, e.PlacePath is not null));
            return CalendarImport.Plan(now, existing, before, cancelled ?? []);
        }

        /// <summary>Of the file's previous import, the part whose day falls inside the new range — so the
        /// plan can say which earlier entries the new file no longer holds.</summary>
        public static IReadOnlyList<CalendarOccurrence> Overlap(CalendarHistory? last, string from, string to)
        {
            if (last is null) return [];
            // The later start and earlier end bound the overlap; days are compared as ordinal
            // strings, so they must share one sortable format. With last 03-01..03-31 and new
            // 03-15..04-10, the overlap is 03-15..03-31.
            var overlapFrom = string.CompareOrdinal(last.From, from) > 0 ? last.From : from;
            var overlapTo = string.CompareOrdinal(last.To, to) < 0 ? last.To : to;
            // When the ranges do not meet, the start lies past the end and the result is empty.
            return [.. last.Occurrences.Where(o => string.CompareOrdinal(o.Day, overlapFrom) >= 0 && string.CompareOrdinal(o.Day, overlapTo) <= 0)];
        }

        /// <summary>Writes a plan through the same path an edit takes, so every edit from here syncs in the
        /// ordinary way. A confirmed slot gets its end and attendance; a shifted one is rewritten; a
        /// cancelled one is marked so; but an entry a later file no longer holds turns into a to-do line —
        /// never silently, and never by crossing it out.</summary>
        public static async Task WriteAsync(IRecordWriter writer, IReadOnlyList<ImportLine> plan, Guid? calendar, string source, CancellationToken cancel = default)
        {
            foreach (var line in plan)
            {
                var o = line.Occurrence;
                switch (line.Status)
                {
                    case ImportStatus.Added:
                        await writer.AddAsync("entry", new Dictionary<string, JsonElement>
                        {
                            ["day"] = Json(o.Day), ["kind"] = Json(o.AllDay ? "span" : "meeting"),
                            ["start"] = Json(o.Start), ["end"] = Json(o.End),
                            ["text"] = Json(o.Text), ["attendance"] = Json(o.AllDay ? "" : o.Attendance),
                            ["place"] = Json(o.Location is null ? (object?)null : new { title = o.Location, path = (object?)null }),
                            ["source"] = Json($"{source.Trim()}/{o.Uid}"),
                            ["calendar"] = Json(calendar?.ToString()),
                        }, cancel);
                        break;
                    // Lines whose status expects an existing entry but carry no id match no case
                    // and are skipped.
                    case ImportStatus.Confirmed when line.Existing is Guid id:
                        await writer.EditAsync("entry", id, new Dictionary<string, JsonElement>
                        {
                            ["end"] = Json(o.End), ["attendance"] = Json(o.AllDay ? "" : o.Attendance),
                        }, cancel);
                        break;
                    case ImportStatus.Shifted when line.Existing is Guid id:
                        var shifted = new Dictionary<string, JsonElement>
                        {
                            ["day"] = Json(o.Day), ["kind"] = Json(o.AllDay ? "span" : "meeting"),
                            ["start"] = Json(o.Start), ["end"] = Json(o.End),
                            ["text"] = Json(o.Text), ["attendance"] = Json(o.AllDay ? "" : o.Attendance),
                        };
                        // The place is rewritten only when the plan says so, keeping a place set
                        // by hand otherwise.
                        if (line.UpdatesPlace) shifted["place"] = Json(o.Location is null ? (object?)null : new { title = o.Location, path = (object?)null });
                        await writer.EditAsync("entry", id, shifted, cancel);
                        break;
                    case ImportStatus.Reported when line.Existing is Guid id:
                        await writer.EditAsync("entry", id, new Dictionary<string, JsonElement>
                        {
                            ["attendance"] = Json(o.Attendance),
                        }, cancel);
                        break;
                    case ImportStatus.Changed when line.Existing is Guid id:
                        await writer.EditAsync("entry", id, new Dictionary<string, JsonElement>
                        {
                            ["attendance"] = Json("cancelled"),
                        }, cancel);
                        break;
                    case ImportStatus.Gone:
                        // A vanished entry is not edited; a to-do on the same day names it, with
                        // its start time when it has one.
                        await writer.AddAsync("task", new Dictionary<string, JsonElement>
                        {
                            ["text"] = Json(Loc.T("calendar.goneTask", o.Start.Length > 0 ? o.Start + " " + o.Text : o.Text)),
                            ["day"] = Json(o.Day),
                        }, cancel);
                        break;
                }
            }
        }

        /// <summary>The counted lines say what happened; a confirmation counts as an update — it changed what the
        /// plan holds, even when nothing about it did.</summary>
        public static ReadResult Counted(IReadOnlyList<ImportLine> plan) => new(
            plan.Count(l => l.Status == ImportStatus.Added),
            plan.Count(l => l.Status is ImportStatus.Confirmed or ImportStatus.Shifted),
            plan.Count(l => l.Status is ImportStatus.Reported or ImportStatus.Changed),
            plan.Count(l => l.Status == ImportStatus.Gone), "");

        /// <summary>
        /// Null becomes a JSON null element, so cleared fields are written as null and not left
        /// out.
        /// </summary>
        private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);
    }
}
