using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Trail.Data;
using Trail.Engine.Plan;
using Trail.Engine.Seed;
using Trail.Sync;

namespace TrailApp.Services;

/// <summary>Ticking a task off, including putting the next occurrence of a recurring one on the list — one rule, so a plan, a day, and the task's own dues all agree on what "done" leaves behind.</summary>
public static class TaskTicking
{
    /// <summary>Marks a task done and, when it recurs, adds the next occurrence with a fresh uid.</summary>
    public static async Task<Guid?> DoneAsync(TrailDb db, IRecordWriter writer, TaskLine task, string today)
    {
        var tasks = await Stores.TasksAsync(db);
        // The stored copy is preferred so the recurrence check sees current data; the passed-in
        // task is used when it is not found.
        task = tasks.FirstOrDefault(t => t.Uid == task.Uid) ?? task;
        await writer.EditAsync("task", task.Uid, new Dictionary<string, JsonElement>
        {
            ["status"] = Json("done"),
            ["done"] = Json(today),
        });
        // IsOpen is read from the copy taken before the edit, so a task already done does not roll
        // forward again; Continued stops a second successor when one already exists.
        if (task.IsOpen && TaskRepeat.Next(task, today) is var (scheduled, due)
            && !TaskRepeat.Continued(tasks, task))
        {
            var lines = new Dictionary<string, JsonElement> { ["text"] = Json(task.Text) };
            if (task.Day is { } day) lines["day"] = Json(day);
            if (task.Path.Length > 0) lines["note"] = Json(task.Path);
            if (task.Priority is { } priority) lines["priority"] = Json(priority);
            // The occurrence starts un-ticked whatever the original said; reminders,
            // time and links follow so what was asked for survives the rollover.
            if (scheduled is { } sc) lines["scheduled"] = Json(sc);
            if (due is { } du) lines["due"] = Json(du);
            lines["links"] = JsonSerializer.SerializeToElement(task.Links, SeedFolder.Json);
            var uid = await writer.AddAsync("task", lines);
            // Recurrence, time and alert go in a separate edit after the add, so the new uid must
            // exist first; the add carries only the fields AddAsync takes.
            var follow = new Dictionary<string, JsonElement> { ["recurrence"] = Json(task.Recurrence) };
            if (task.Time is { } time) follow["time"] = Json(time);
            if (task.Alert is { } alert) follow["alert"] = Json(alert);
            await writer.EditAsync("task", uid, follow);
            return uid;
        }
        return null;
    }

    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);
}
