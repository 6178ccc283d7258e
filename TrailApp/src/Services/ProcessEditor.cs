using System.Text.Json;

using Trail.Data;
using Trail.Engine.Processes;
using Trail.Sync;

using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Services;

/// <summary>
/// Makes changes to the diagram of processes and links. Each change
/// reads the whole picture, decides what it means, and then writes
/// only what changed.
/// </summary>
public sealed class ProcessEditor(Workspace space)
{
    private readonly Workspace workspace = space;

    public async Task<ProcessData> ReadAsync(CancellationToken cancel = default)
    {
        await using TrailDb db = workspace.OpenDb();
        return await ProcessStore.ReadAsync(db, cancel);
    }

    /// <summary>
    /// Reads the processes and hands them, with a writer, to the change;
    /// refused when the place may not be written to.
    /// </summary>
    private async Task WriteAsync(
        Func<IRecordWriter, ProcessData, Task> change, CancellationToken cancel)
    {
        await using TrailDb db = workspace.OpenDb();
        IRecordWriter? writer = workspace.WriterFor(db);
        // A missing writer and a module that may not be written to give the same refusal, and this
        // is checked before the data is read.
        if (writer == null || !Licences.MayWrite(Module.Processes))
            throw new ProcessEditException(
                    Licences.Refusal(Loc.T("processes.edit.readOnly")));
        ProcessData data = await ProcessStore.ReadAsync(db, cancel);
        await change(writer, data);
    }

    private static JsonElement Json<T>(T value) =>
        JsonSerializer.SerializeToElement(value);

    /// <summary>A name, trimmed — or, when it is blank, refused.</summary>
    private static string Named(string title)
    {
        string text = title.Trim();
        return text.Length > 0 ? text
                : throw new ProcessEditException(Loc.T("processes.edit.needsTitle"));
    }

    /// <summary>Adds an empty group at the end of the diagram.</summary>
    public Task<Guid> AddGroupAsync(string title,
            CancellationToken cancel = default) =>
        AddGroupAsync(title, null, cancel);

    /// <summary>
    /// Adds a group — with the template its processes start out from,
    /// when it is given, so a group made from a template arrives
    /// finished. The copy is checked before anything is written.
    /// </summary>
    public async Task<Guid> AddGroupAsync(string title,
            GroupTemplate? template, CancellationToken cancel = default)
    {
        Guid uid = Guid.Empty;
        // The template is checked before the write begins, so a bad template refuses the call
        // without adding an empty group.
        GroupTemplate? start = template == null ? null : Checked(template);
        await WriteAsync(async (w, data) =>
        {
            // Max over no groups is null, so the first group gets whatever order OrderBetween
            // gives for an empty row.
            double order = ProcessRules.OrderBetween(
                    data.Groups.Select(g => (double?)g.Order).Max(), null);
            uid = await w.AddAsync("processGroup",
                    new Dictionary<string, JsonElement>
                    {
                        ["title"] = Json(Named(title)),
                        ["order"] = Json(order),
                    }, cancel);
            // The template fields are written as a second edit on the new record; when no template
            // is given, the group is left without one.
            if (start != null)
                await w.EditAsync("processGroup", uid,
                        TemplateValues(start), cancel);
        }, cancel);
        return uid;
    }

    /// <summary>
    /// Changes what a group's processes start out from — steps and the
    /// most each end may have; null to leave the group without one.
    /// </summary>
    public Task SetGroupTemplateAsync(Guid group, GroupTemplate? template,
            CancellationToken cancel = default)
    {
        GroupTemplate? start = template == null ? null : Checked(template);
        return WriteAsync(async (w, data) =>
        {
            ProcessGroup current = data.Groups.FirstOrDefault(g => g.Uid == group)
                    ?? throw new ProcessEditException(Loc.T("processes.edit.gone"));
            if (start == null)
            {
                // Clearing writes an empty step list and leaves maxInputs and maxOutputs as they
                // were. Nothing is written when the group has no template already.
                if (current.Template != null)
                    await w.EditAsync("processGroup", group,
                            new Dictionary<string, JsonElement>
                            {
                                ["steps"] = Json(Array.Empty<string>()),
                            }, cancel);
                return;
            }
            GroupTemplate? was = current.Template;
            // An identical template writes nothing; steps are compared in order, so the same steps
            // reordered still count as a change.
            if (was != null && was.Steps.SequenceEqual(start.Steps)
                    && was.MaxInputs == start.MaxInputs
                    && was.MaxOutputs == start.MaxOutputs)
                return;
            await w.EditAsync("processGroup", group,
                    TemplateValues(start), cancel);
        }, cancel);
    }

    /// <summary>The copy of a template, named and checked.</summary>
    private static GroupTemplate Checked(GroupTemplate template)
    {
        if (template.Steps.Count == 0)
            throw new ProcessEditException(Loc.T("processes.edit.needsStep"));
        // Both limits must be within 1 to MaxLimit, which is passed into the message as well.
        if (template.MaxInputs < 1 || template.MaxInputs > ProcessRules.MaxLimit
                || template.MaxOutputs < 1
                || template.MaxOutputs > ProcessRules.MaxLimit)
            throw new ProcessEditException(Loc.T("processes.edit.limitRange",
                    ProcessRules.MaxLimit));
        // Each step title is trimmed and a blank one refused, so a template with one empty step
        // fails as a whole.
        return template with { Steps = template.Steps.Select(Named).ToList() };
    }

    private static Dictionary<string, JsonElement> TemplateValues(
            GroupTemplate template) =>
        new()
        {
            ["steps"] = Json(template.Steps),
            ["maxInputs"] = Json(template.MaxInputs),
            ["maxOutputs"] = Json(template.MaxOutputs),
        };

    public Task RenameGroupAsync(Guid group, string title,
            CancellationToken cancel = default) =>
        WriteAsync((w, _) => w.EditAsync("processGroup", group,
                new Dictionary<string, JsonElement>
                {
                    ["title"] = Json(Named(title)),
                }, cancel), cancel);

    /// <summary>Moves the group one step along the row: -1 left, 1 right.</summary>
    public Task MoveGroupAsync(Guid group, int by,
            CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            // Ties in order are broken by title, ignoring case, so the row's order matches what is
            // shown even when two numbers are equal.
            var ordered = data.Groups
                    .OrderBy(g => g.Order)
                    .ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            await MoveAsync(w, "processGroup",
                    ordered.Select(g => (g.Uid, g.Order)).ToList(), group, by, cancel);
        }, cancel);

    /// <summary>Deletes a group, once it has no processes left in it.</summary>
    public Task RemoveGroupAsync(Guid group, CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            if (!ProcessRules.CanRemoveGroup(data, group))
                throw new ProcessEditException(Loc.T("processes.edit.groupNotEmpty"));
            await w.DeleteAsync("processGroup", group, cancel);
        }, cancel);

    /// <summary>
    /// Adds a process to the end of its group, with its steps already
    /// there in order.
    /// </summary>
    public async Task<Guid> AddProcessAsync(Guid group, string title,
            IReadOnlyList<string> defaultSteps, CancellationToken cancel = default)
    {
        Guid uid = Guid.Empty;
        await WriteAsync(async (w, data) =>
        {
            string name = Named(title);
            // The group's template, or the given default steps when it has none, supply the first
            // steps and the limits the new process starts with.
            GroupTemplate start = ProcessRules.StartOf(
                    data.Groups.FirstOrDefault(g => g.Uid == group), defaultSteps);
            IReadOnlyList<string> steps = start.Steps;
            double order = ProcessRules.OrderBetween(data.Processes
                    .Where(p => p.Group == group)
                    .Select(p => (double?)p.Order).Max(), null);
            uid = await w.AddAsync("process", new Dictionary<string, JsonElement>
            {
                ["group"] = Json(group.ToString()),
                ["title"] = Json(name),
                ["order"] = Json(order),
                ["maxInputs"] = Json(start.MaxInputs),
                ["maxOutputs"] = Json(start.MaxOutputs),
                ["hidden"] = Json(false),
            }, cancel);
            // Step orders come from their position in the list, so the steps are stored in the
            // order given.
            var orders = ProcessRules.OrdersFor(steps.Count);
            for (int i = 0; i < steps.Count; i++)
                await w.AddAsync("processStep", new Dictionary<string, JsonElement>
                {
                    ["process"] = Json(uid.ToString()),
                    ["title"] = Json(steps[i].Trim()),
                    ["order"] = Json(orders[i]),
                }, cancel);
        }, cancel);
        return uid;
    }

    public Task EditProcessAsync(Guid process, string title, Guid group,
            bool hidden, CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            ProcessItem current = data.Processes.FirstOrDefault(p => p.Uid == process)
                    ?? throw new ProcessEditException(Loc.T("processes.edit.gone"));
            var changed = new Dictionary<string, JsonElement>();
            // Named refuses a blank title before anything is compared, and the trimmed title is
            // compared, so trailing spaces alone never count as a change.
            if (Named(title) != current.Title) changed["title"] = Json(title.Trim());
            if (hidden != current.Hidden) changed["hidden"] = Json(hidden);
            // A process moved to another group goes to the end of that group's row; its old order
            // number would mean nothing among the new neighbours.
            if (group != current.Group)
            {
                changed["group"] = Json(group.ToString());
                changed["order"] = Json(ProcessRules.OrderBetween(data.Processes
                        .Where(p => p.Group == group)
                        .Select(p => (double?)p.Order).Max(), null));
            }
            // Nothing is written when no field changed.
            if (changed.Count > 0) await w.EditAsync("process", process, changed, cancel);
        }, cancel);

    /// <summary>Moves the process one step along its row: -1 left, 1 right.</summary>
    public Task MoveProcessAsync(Guid process, int by,
            CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            ProcessItem current = data.Processes
                    .FirstOrDefault(p => p.Uid == process)
                    ?? throw new ProcessEditException(Loc.T("processes.edit.gone"));
            var row = data.Processes
                    .Where(p => p.Group == current.Group)
                    .OrderBy(p => p.Order)
                    .ThenBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            await MoveAsync(w, "process",
                    row.Select(p => (p.Uid, p.Order)).ToList(), process, by, cancel);
        }, cancel);

    /// <summary>
    /// Deletes a process with its steps and links.
    /// </summary>
    public Task RemoveProcessAsync(Guid process,
            CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            // Links are deleted first, then steps, then the process, so no record is ever left
            // pointing at one already gone.
            var removal = ProcessRules.Removal(data, process);
            foreach (Guid link in removal.Links)
                await w.DeleteAsync("processLink", link, cancel);
            foreach (Guid step in removal.Steps)
                await w.DeleteAsync("processStep", step, cancel);
            await w.DeleteAsync("process", process, cancel);
        }, cancel);

    /// <summary>
    /// Saves a process's steps as one: adds, renames, reorders and
    /// deletes as needed, and sets how many links each end may have.
    /// </summary>
    /// <remarks>
    /// A step's links go with it, and the limits refuse to be set below
    /// what a process already has.
    /// </remarks>
    public Task SaveStepsAsync(Guid process, IReadOnlyList<StepDraft> steps,
            int inputs, int outputs, CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            ProcessItem current = data.Processes.FirstOrDefault(p => p.Uid == process)
                    ?? throw new ProcessEditException(Loc.T("processes.edit.gone"));
            if (steps.Count == 0)
                throw new ProcessEditException(Loc.T("processes.edit.needsStep"));
            if (inputs < 1 || inputs > ProcessRules.MaxLimit
                    || outputs < 1 || outputs > ProcessRules.MaxLimit)
                throw new ProcessEditException(Loc.T("processes.edit.limitRange",
                        ProcessRules.MaxLimit));
            // Every title is checked before any delete, so one blank title refuses the whole save
            // rather than failing halfway through.
            foreach (StepDraft draft in steps)
                Named(draft.Title);

            // Drafts without a uid are new steps; every existing step of this process whose uid is
            // not among the drafts is deleted below, together with its links.
            var kept = steps.Where(s => s.Uid != null)
                    .Select(s => s.Uid!.Value).ToHashSet();
            var removedSteps = data.Steps
                    .Where(s => s.Process == process && !kept.Contains(s.Uid))
                    .ToList();
            var removedLinks = removedSteps.SelectMany(s =>
                    ProcessRules.LinksOf(data, s.Uid)).ToList();
            // The limit check runs against the links that would remain once the dropped steps'
            // links are gone, so removing a full step never blocks lowering the limit.
            var after = data with
            {
                Links = [.. data.Links.Where(l => !removedLinks.Contains(l.Uid))],
            };
            // Both ends are checked before anything is written, so a refusal leaves the steps,
            // links and limits exactly as they were.
            foreach (LinkSide side in new[] { LinkSide.Input, LinkSide.Output })
            {
                int limit = side == LinkSide.Input ? inputs : outputs;
                var full = ProcessRules.TooFull(after, current, side, limit);
                if (full != null && full.Count > 0)
                {
                    var step = full[0];
                    int used = after.Links.Count(l =>
                            l.Step == step.Uid && l.Side == side);
                    throw new ProcessEditException(side == LinkSide.Input
                            ? Loc.T("processes.edit.tooFullInput", limit, step.Title, used)
                            : Loc.T("processes.edit.tooFullOutput", limit, step.Title, used));
                }
            }

            // Links are deleted before their steps, and steps before any renumbering, so no link
            // is ever left pointing at a deleted step.
            foreach (Guid link in removedLinks)
                await w.DeleteAsync("processLink", link, cancel);
            foreach (ProcessStep step in removedSteps)
                await w.DeleteAsync("processStep", step.Uid, cancel);

            // Orders are recomputed from the draft's position, so a step's stored order changes
            // only when its place in the list moved.
            var orders = ProcessRules.OrdersFor(steps.Count);
            var existing = data.Steps.ToDictionary(s => s.Uid);
            for (int i = 0; i < steps.Count; i++)
            {
                string title = steps[i].Title.Trim();
                // A draft uid that matches no stored step is added as a new step rather than
                // refused.
                if (steps[i].Uid is Guid uid
                        && existing.TryGetValue(uid, out ProcessStep? was))
                {
                    var changed = new Dictionary<string, JsonElement>();
                    if (was.Title != title) changed["title"] = Json(title);
                    if (was.Order != orders[i]) changed["order"] = Json(orders[i]);
                    if (changed.Count > 0)
                        await w.EditAsync("processStep", uid, changed, cancel);
                }
                else
                    await w.AddAsync("processStep", new Dictionary<string, JsonElement>
                    {
                        ["process"] = Json(process.ToString()),
                        ["title"] = Json(title),
                        ["order"] = Json(orders[i]),
                    }, cancel);
            }

            var limits = new Dictionary<string, JsonElement>();
            if (current.MaxInputs != inputs) limits["maxInputs"] = Json(inputs);
            if (current.MaxOutputs != outputs) limits["maxOutputs"] = Json(outputs);
            if (limits.Count > 0)
                await w.EditAsync("process", process, limits, cancel);
        }, cancel);

    /// <summary>
    /// A link's fields from a draft. An address leaves the place and the
    /// path out, and a problem with what the link points at is refused.
    /// </summary>
    private static Dictionary<string, JsonElement> LinkValues(LinkDraft draft)
    {
        string url = draft.Url.Trim();
        // An address takes precedence: when a url is given, the path is stored empty and the place
        // null, whatever the draft holds.
        string path = url.Length > 0 ? ""
                : ProcessRules.CleanPath(draft.Path) ?? "";
        string? problem = ProcessRules.Problem(
                url.Length > 0 ? null : draft.Place, draft.Path, url);
        if (problem != null)
            throw new ProcessEditException(problem switch
            {
                "url" => Loc.T("processes.link.problemUrl"),
                "place" => Loc.T("processes.link.problemPlace"),
                "path" => Loc.T("processes.link.problemPath"),
                _ => Loc.T("processes.link.problemBoth"),
            });
        // A blank title falls back to one made from the url, or from the path; Named still refuses
        // the case where that comes out empty too.
        string title = draft.Title.Trim() is { Length: > 0 } named ? named
                : ProcessRules.TitleOf(url.Length > 0 ? url : path);
        return new()
        {
            ["title"] = Json(Named(title)),
            ["place"] = Json(url.Length > 0 ? null : draft.Place?.ToString()),
            ["path"] = Json(path),
            ["url"] = Json(url),
            ["hidden"] = Json(draft.Hidden),
        };
    }

    /// <summary>Creates a link on an end of a step, appended after its links.</summary>
    /// <remarks>
    /// A step's ends are a limit, so a link that would be the one too
    /// many is refused rather than stored.
    /// </remarks>
    public async Task<Guid> AddLinkAsync(Guid step, LinkSide side, LinkDraft draft,
            CancellationToken cancel = default)
    {
        Guid uid = Guid.Empty;
        await WriteAsync(async (w, data) =>
        {
            // A step with no process and a missing step are both reported as gone.
            var owner = data.Steps.FirstOrDefault(f => f.Uid == step);
            var item = owner == null ? null
                    : data.Processes.FirstOrDefault(p => p.Uid == owner.Process);
            if (item == null)
                throw new ProcessEditException(Loc.T("processes.edit.gone"));
            // The count is checked against the step's current links before adding, so the link
            // that would be one too many is refused rather than stored.
            if (!ProcessRules.CanAdd(data, item, step, side))
                throw new ProcessEditException(Loc.T("processes.link.full",
                        ProcessRules.Limit(item, side)));
            var values = LinkValues(draft);
            values["step"] = Json(step.ToString());
            values["side"] = Json(ProcessRules.Word(side));
            values["order"] = Json(ProcessRules.OrderBetween(data.Links
                    .Where(l => l.Step == step && l.Side == side)
                    .Select(l => (double?)l.Order).Max(), null));
            uid = await w.AddAsync("processLink", values, cancel);
        }, cancel);
        return uid;
    }

    public Task EditLinkAsync(Guid link, LinkDraft draft,
            CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            ProcessLink current = data.Links.FirstOrDefault(l => l.Uid == link)
                    ?? throw new ProcessEditException(Loc.T("processes.edit.gone"));
            var was = new Dictionary<string, JsonElement>
            {
                ["title"] = Json(current.Title),
                ["place"] = Json(current.Place?.ToString()),
                ["path"] = Json(current.Path),
                ["url"] = Json(current.Url),
                ["hidden"] = Json(current.Hidden),
            };
            // Fields are compared by their JSON text, so only fields whose serialized value
            // differs are written, and an unchanged draft writes nothing.
            var values = LinkValues(draft)
                    .Where(v => v.Value.GetRawText() != was[v.Key].GetRawText())
                    .ToDictionary(v => v.Key, v => v.Value);
            if (values.Count > 0)
                await w.EditAsync("processLink", link, values, cancel);
        }, cancel);

    /// <summary>Moves the link one step along its end: -1 up, 1 down.</summary>
    public Task MoveLinkAsync(Guid link, int by,
            CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            ProcessLink current = data.Links.FirstOrDefault(l => l.Uid == link)
                    ?? throw new ProcessEditException(Loc.T("processes.edit.gone"));
            var column = data.Links
                    .Where(l => l.Step == current.Step && l.Side == current.Side)
                    .OrderBy(l => l.Order)
                    .ThenBy(l => l.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            await MoveAsync(w, "processLink",
                    column.Select(l => (l.Uid, l.Order)).ToList(), link, by, cancel);
        }, cancel);

    public Task RemoveLinkAsync(Guid link, CancellationToken cancel = default) =>
        WriteAsync((w, _) => w.DeleteAsync("processLink", link, cancel), cancel);

    /// <summary>
    /// A quick link's fields from a draft — a link's, without whether
    /// it is hidden.
    /// </summary>
    private static Dictionary<string, JsonElement> QuickValues(LinkDraft draft)
    {
        var values = LinkValues(draft);
        // Quick links have no hidden field, so it is dropped here; EditQuickLinkAsync's lookup of
        // old values relies on those keys matching.
        values.Remove("hidden");
        return values;
    }

    /// <summary>
    /// Adds a quick link at the end of the row, as long as there is room
    /// for one more.
    /// </summary>
    public async Task<Guid> AddQuickLinkAsync(LinkDraft draft,
            CancellationToken cancel = default)
    {
        Guid uid = Guid.Empty;
        await WriteAsync(async (w, data) =>
        {
            if (!ProcessRules.CanAddQuick(data))
                throw new ProcessEditException(Loc.T("processes.quick.full",
                        data.Quick.Max));
            var values = QuickValues(draft);
            values["order"] = Json(ProcessRules.OrderBetween(data.QuickLinks
                    .Select(q => (double?)q.Order).Max(), null));
            uid = await w.AddAsync("quickLink", values, cancel);
        }, cancel);
        return uid;
    }

    public Task EditQuickLinkAsync(Guid quick, LinkDraft draft,
            CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            QuickLink current = data.QuickLinks.FirstOrDefault(q => q.Uid == quick)
                    ?? throw new ProcessEditException(Loc.T("processes.edit.gone"));
            var was = new Dictionary<string, JsonElement>
            {
                ["title"] = Json(current.Title),
                ["place"] = Json(current.Place?.ToString()),
                ["path"] = Json(current.Path),
                ["url"] = Json(current.Url),
            };
            var values = QuickValues(draft)
                    .Where(v => v.Value.GetRawText() != was[v.Key].GetRawText())
                    .ToDictionary(v => v.Key, v => v.Value);
            if (values.Count > 0)
                await w.EditAsync("quickLink", quick, values, cancel);
        }, cancel);

    /// <summary>Moves the quick link one step along its row: -1 left, 1 right.</summary>
    public Task MoveQuickLinkAsync(Guid quick, int by,
            CancellationToken cancel = default) =>
        WriteAsync((w, data) => MoveAsync(w, "quickLink",
                ProcessRules.Quick(data)
                        .Select(q => (q.Uid, q.Order)).ToList(), quick, by, cancel), cancel);

    public Task RemoveQuickLinkAsync(Guid quick,
            CancellationToken cancel = default) =>
        WriteAsync((w, _) => w.DeleteAsync("quickLink", quick, cancel), cancel);

    /// <summary>How many quick links the whole place keeps — 1-20.</summary>
    public Task SaveQuickSettingsAsync(QuickLinkSettings settings,
            CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            if (settings.Max is < 1 or > QuickLinkSettings.Most)
                throw new ProcessEditException(Loc.T("processes.edit.limitRange",
                        QuickLinkSettings.Most));
            // The maximum may not go below the quick links already stored; lowering it means
            // removing links first.
            if (settings.Max < data.QuickLinks.Count)
                throw new ProcessEditException(Loc.T("processes.quick.tooMany",
                        settings.Max, data.QuickLinks.Count));
            // Settings equal to the stored ones write nothing.
            if (settings == data.Quick)
                return;
            await w.EditAsync("setting", Mapping.SettingUid("processes.quickLinks"),
                    new Dictionary<string, JsonElement>
                    {
                        ["name"] = Json("processes.quickLinks"),
                        ["value"] = ProcessStore.QuickSettingsValue(settings),
                    }, cancel);
        }, cancel);

    /// <summary>
    /// The words the place calls its processes and its ends.
    /// </summary>
    public Task SaveLabelsAsync(ProcessLabels labels,
            CancellationToken cancel = default) =>
        WriteAsync(async (w, data) =>
        {
            // Labels are rebuilt through ProcessLabels.Of before the length check, so the limit of
            // Longest applies to the values that will be stored.
            labels = ProcessLabels.Of(labels.Process, labels.Input, labels.Output);
            if (new[] { labels.Process, labels.Input, labels.Output }
                    .Any(l => l.Length > ProcessLabels.Longest))
                throw new ProcessEditException(Loc.T("processes.labels.tooLong",
                        ProcessLabels.Longest));
            // Labels equal to the stored ones write nothing.
            if (labels == data.Labels)
                return;
            await w.EditAsync("setting", Mapping.SettingUid("processes.labels"),
                    new Dictionary<string, JsonElement>
                    {
                        ["name"] = Json("processes.labels"),
                        ["value"] = ProcessStore.LabelsValue(labels),
                    }, cancel);
        }, cancel);

    /// <summary>
    /// Moves one item one step within its own list — its row's, so it
    /// can never cross into another group or end.
    /// </summary>
    /// <remarks>
    /// A row already in order gets one new number for the mover alone;
    /// a row out of order is numbered afresh.
    /// </remarks>
    private static async Task MoveAsync(IRecordWriter w, string entity,
            IReadOnlyList<(Guid uid, double order)> items, Guid uid, int by,
            CancellationToken cancel)
    {
        // A uid not in this row counts as gone, which also keeps a move from reaching an item in
        // another group, end or row.
        int at = items.ToList().FindIndex(i => i.uid == uid);
        if (at < 0)
            throw new ProcessEditException(Loc.T("processes.edit.gone"));
        // Moving past either end is clamped, so -1 on the first item or 1 on the last writes
        // nothing. A "by" larger than one still lands inside the row.
        int to = Math.Clamp(at + by, 0, items.Count - 1);
        if (to == at) return;
        var orders = items.Select(i => i.order).ToList();
        // Strictly increasing orders mean the row is stored in its shown order, so one new number
        // for the mover keeps it. Any tie or step back, such as two items both at 2, leaves no gap
        // to place the mover in, so the whole row is numbered again.
        if (orders.Zip(orders.Skip(1)).All(pair => pair.First < pair.Second))
            // A row written in order only needs a new number for the mover.
            await w.EditAsync(entity, uid, new Dictionary<string, JsonElement>
            {
                ["order"] = Json(ProcessRules.Moved(orders, at, to)),
            }, cancel);
        else
        {
            // A row out of order is put in order as a whole instead.
            var arranged = items.ToList();
            // The mover is taken out and put back at the target index; the other items keep their
            // relative order and shift one place toward the gap.
            var moved = arranged[at];
            arranged.RemoveAt(at);
            arranged.Insert(to, moved);
            var fresh = ProcessRules.OrdersFor(arranged.Count);
            // Only items whose number differs from the fresh one are written, so a renumbering
            // after a one-place swap usually touches a few records rather than the whole row.
            for (int i = 0; i < arranged.Count; i++)
                if (arranged[i].order != fresh[i])
                    await w.EditAsync(entity, arranged[i].uid,
                            new Dictionary<string, JsonElement>
                            {
                                ["order"] = Json(fresh[i]),
                            }, cancel);
        }
    }
}
