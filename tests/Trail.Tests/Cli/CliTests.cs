/*
 * Runs the command line the way a user does, with two devices. This process calls Cli.Run on the
 * shared home as the first device. The desktop program, started as a child process on its own data
 * folder, is the second. The test walks through creating a household, joining it, approving and
 * removing the second device, syncing a task, the folder lock and a seed import, and checks exit
 * codes and printed text at each step.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Seed;
using TrailApp.Services;
using Xunit;

namespace Trail.Tests.Cli;

/// <summary>
/// The command line as a user runs it: this process is the first device (Cli.Run on the shared
/// home), and the program itself, started on a data folder of its own, is the second.
/// </summary>
[Collection(AppHome.Name)]
public sealed class CliTests
{
    /// <summary>
    /// Standard output and error both go to one writer, so the returned text holds both in the
    /// order they were written. The consoles are put back even if the run throws, and a null result
    /// becomes -1.
    /// </summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        var said = new StringWriter();
        Console.SetOut(said);
        Console.SetError(said);
        try { return (TrailApp.Desktop.Cli.Run(args) ?? -1, said.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    /// <summary>
    /// The desktop program is started through dotnet from the test's output folder, with
    /// TRAILAPP_HOME pointing it at the given folder.
    /// </summary>
    private static (int Code, string Output) Program(string home, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TrailApp.Desktop.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["TRAILAPP_HOME"] = home;
        using var program = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to its end, so
        // neither pipe can fill up and stall the child process before it exits.
        var output = program.StandardOutput.ReadToEndAsync();
        var error = program.StandardError.ReadToEnd();
        program.WaitForExit();
        return (program.ExitCode, output.Result + error);
    }

    [Fact]
    public async Task TwoDevicesGoTheRoundAndASeedIsImported()
    {
        var shared = AppHome.Fresh("shared");
        var phone = AppHome.Fresh("phone");

        var created = Run("--create", shared, "alice", "Alice");
        Assert.Equal(0, created.Code);
        // The owner's fingerprint is the last space-separated word of the create output.
        var ownerPrint = created.Output.Trim().Split(' ')[^1];
        Assert.Contains("status Owner", Run("--device").Output);

        Assert.Equal(0, Program(phone, "--join", shared, ownerPrint).Code);
        // The join request is printed as one tab-separated line with three fields.
        var request = Run("--pending").Output.Trim().Split('\t');
        Assert.Equal(3, request.Length);
        // The request's first two fields are passed along with the new member's handle, display
        // name and the editor role.
        Assert.Equal(0, Run("--approve", request[0], request[1], "bob", "Bob", "editor").Code);
        Assert.Contains("status Editor", Program(phone, "--device").Output);
        // Approving again with the id alone exits with 1.
        Assert.Equal(1, Run("--approve", request[0]).Code);

        // A record written here the way the window writes one arrives on the phone.
        Guid uid;
        await using (var db = AppServices.OpenDb())
            uid = await AppServices.Private.WriterFor(db).AddAsync("task", new Dictionary<string, JsonElement>
            {
                ["text"] = JsonSerializer.SerializeToElement("buy milk"),
            });
        // The first device applies 0 changes because the task is its own write, and the phone then
        // applies that 1 change.
        Assert.Contains("applied 0", Run("--sync").Output);
        Assert.Contains("applied 1", Program(phone, "--sync").Output);
        // The phone's database has the same file name as the shared one, but lives under the
        // phone's folder.
        await using (var db = TrailDb.Open(Path.Combine(phone, Path.GetFileName(AppServices.DatabaseFile))))
            Assert.Equal("buy milk", (await db.Tasks.SingleAsync(t => t.Uid == uid)).Text);

        // After removal the first device no longer lists the request, and the phone reports itself
        // as waiting.
        Assert.Equal(0, Run("--remove", request[0]).Code);
        Assert.DoesNotContain(request[0], Run("--device").Output);
        Assert.Contains("status Waiting", Program(phone, "--device").Output);

        // This process holds the folder: a second program on it is refused.
        Assert.Equal(2, Program(AppHome.Folder, "--device").Code);

        var seed = AppHome.Fresh("seed");
        // A seed run on a folder with no notes file exits with 1.
        Assert.Equal(1, Run("--seed", seed).Code);
        // The notes file is written with the format, version and source that SeedFolder defines,
        // and it holds one note.
        File.WriteAllText(Path.Combine(seed, "notes.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["format"] = SeedFolder.Format, ["version"] = SeedFolder.SupportedVersion, ["source"] = SeedFolder.NotesSource,
            ["sourceVersion"] = "1.0", ["generatedAt"] = "2026-03-01T00:00:00Z",
            ["notes"] = new[] { new { path = "Areas/Home.md", title = "Home", body = "The house." } },
        }));
        var seeded = Run("--seed", seed);
        Assert.Equal(0, seeded.Code);
        // A successful seed run names the database it wrote to.
        Assert.Contains(AppServices.DatabaseFile, seeded.Output);
        // An unknown option exits with 1.
        Assert.Equal(1, Run("--bogus").Code);
    }
}
