/*
 * Writes a process group, a process, a step, a storage place, a link and a place sighting through
 * LocalWriter, each one referring to an earlier one by its Guid written as text. ReadAsync then
 * reads them all back as one inventory. The test also checks how limits are normalized, how words
 * map to enums and which defaults fill in where nothing was written.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Trail.Data;
using Trail.Engine.Processes;
using Trail.Sync;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>Processes written the way the app writes them, read back by the store.</summary>
public sealed class ProcessStoreTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("trail-process-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>
    /// Serializes each value with default JsonSerializer options into the name-to-JsonElement map
    /// that the writer takes.
    /// </summary>
    private static Dictionary<string, JsonElement> Values(params (string Name, object? Value)[] values) =>
        values.ToDictionary(v => v.Name, v => JsonSerializer.SerializeToElement(v.Value));

    [Fact]
    public async Task WhatTheWriterStoresReadsBackAsOneInventory()
    {
        await using var db = TrailDb.Open(Path.Combine(_home, "nodatrail.db"));
        var writer = new LocalWriter(db);
        var group = await writer.AddAsync("processGroup", Values(("title", "Sales"), ("order", 1), ("steps", new[] { "Offer", "Bill" }), ("maxInputs", 3), ("maxOutputs", 0)));
        var process = await writer.AddAsync("process", Values(("group", group.ToString()), ("title", "Orders"), ("order", 2), ("maxInputs", 40), ("hidden", true)));
        var step = await writer.AddAsync("processStep", Values(("process", process.ToString()), ("title", "Offer"), ("order", 1)));
        var place = await writer.AddAsync("storagePlace", Values(("name", "NAS"), ("kind", "nas"), ("folder", @"\\nas\docs")));
        await writer.AddAsync("processLink", Values(("step", step.ToString()), ("side", "output"), ("title", "Offers"), ("place", place.ToString()), ("path", "offers"), ("order", 1)));
        await writer.AddAsync("storagePlaceSeen", Values(("place", place.ToString()), ("device", "desk"), ("state", "missing"), ("millis", 12)));
        await db.SaveChangesAsync();

        var data = await db.ReadAsync();

        var read = Assert.Single(data.Groups);
        Assert.Equal(["Offer", "Bill"], read.Template.Steps);
        // A maxOutputs of 0 reads back as ProcessRules.DefaultLimit, not as zero.
        Assert.Equal((group, "Sales", 3, ProcessRules.DefaultLimit),
            (read.Uid, read.Title, read.Template.MaxInputs, read.Template.MaxOutputs));
        // The process asked for 40 inputs and reads back ProcessRules.MaxLimit, while its unset
        // maxOutputs reads as DefaultLimit.
        Assert.Equal(new ProcessItem(process, group, "Orders", 2, ProcessRules.MaxLimit, ProcessRules.DefaultLimit, true), Assert.Single(data.Processes));
        Assert.Equal(new ProcessStep(step, process, "Offer", 1), Assert.Single(data.Steps));
        var link = Assert.Single(data.Links);
        // The link wrote no url and reads back an empty one; its side comes back as an enum and
        // its place as a Guid.
        Assert.Equal((step, LinkSide.Output, (Guid?)place, "offers", ""), (link.Step, link.Side, link.Place, link.Path, link.Url));
        Assert.Equal(new StoragePlace(place, "NAS", PlaceKind.Nas, @"\\nas\docs"), Assert.Single(data.Places));
        var seen = Assert.Single(data.Seen);
        Assert.Equal((place, "desk", PlaceState.Missing, 12), (seen.Place, seen.Device, seen.State, seen.Millis));
        // No quick-link settings were written, so the defaults are returned.
        Assert.Equal(QuickLinkSettings.Default, data.Quick);
    }
}
