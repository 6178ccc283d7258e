/*
 * Turns a command line that starts with a double dash into one action on this device's household
 * membership, sync or database, and returns a process exit code instead of opening the window. Run
 * decides whether a command is present and turns HouseholdException into code 2. Execute takes the
 * folder lock before reading AppServices.Device, then matches the whole argument array against
 * exact-length list patterns. Exit codes are 0 for success, 1 for usage or unreadable seed input,
 * and 2 for refused operations. Seed loads a seed folder first and imports it into a freshly
 * opened database only if loading succeeded.
 */
using System.Runtime.Versioning;
using System.Text.Json;

using Avalonia.Controls.ApplicationLifetimes;

using Trail.Data;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Engine.Seed;
using Trail.Sync;

namespace TrailApp.Desktop;

/// <summary>
/// Runs a command given on the command line instead of the window.
/// Anything that does not start with a dash goes to the window.
/// </summary>
internal static class Cli
{
    /// <summary>
    /// Printed to standard error whenever no pattern matches the arguments, including a known
    /// command given the wrong number of words.
    /// </summary>
    public const string Usage =
        """
        TrailApp --device
        TrailApp --create <shared folder> <member id> <member name>
        TrailApp --join <shared folder> <owner fingerprint>
        TrailApp --pending
        TrailApp --approve <device id> <fingerprint> <member id> <member name> <owner|editor|reader>
        TrailApp --remove <device id>
        TrailApp --sync
        TrailApp --seed <seed folder>
        """;

    /// <summary>Null means there is no command here, so the window runs.</summary>
    public static int? Run(string[] args)
    {
        // A single-dash argument such as "-v", or an empty array, returns null here, so the window
        // starts.
        if (args.Length == 0 || !args[0].StartsWith("--", StringComparison.Ordinal))
            return null;

        try
        {
            // Only HouseholdException becomes exit code 2 here; any other exception thrown by a
            // command propagates out of Run.
            return Execute(args);
        }
        catch (HouseholdException error)
        {
            // The error code comes first, then the message, so scripts can split the line at the
            // first colon.
            Console.Error.WriteLine($"{error.Error}: {error.Message}");
            return 2;
        }
    }

    private static int Execute(string[] args)
    {
        // Two programs writing one Keychain item and one folder ends with
        // neither believing its own device is real.
        if (!FolderLock.TakeForApp())
        {
            Console.Error.WriteLine(Loc.T("error.folderInUse"));
            return 2;
        }

        var me = AppServices.Device;

        // List patterns match exact lengths: "--sync now" matches no case and falls through to the
        // usage text with exit code 1.
        switch (args)
        {
            case ["--device"]:
                me.Refresh();
                Console.WriteLine($"device {me.Key.DeviceId} ({me.Profile.DeviceName})");
                Console.WriteLine("fingerprint " + me.Fingerprint);
                Console.WriteLine($"status {me.Status}");
                // Trust can be null, and then only the device, fingerprint and status lines are
                // printed.
                if (me.Trust is { } trust)
                    Console.WriteLine($"member list version {trust.Trusted.Version}, folder {me.Profile.SharedFolder}");
                return 0;

            case ["--create", var folder, var memberId, var memberName]:
                me.CreateHousehold(folder, memberId, memberName);
                Console.WriteLine("household created; this device's fingerprint is " + me.Fingerprint);
                return 0;

            case ["--join", var folder, var ownerFingerprint]:
                me.RequestJoin(folder, ownerFingerprint, DateTimeOffset.Now);
                Console.WriteLine("asked to join; tell the owner this device's fingerprint: " + me.Fingerprint);
                return 0;

            case ["--pending"]:
                foreach (var request in me.PendingRequests())
                    Console.WriteLine($"{request.DeviceId}\t{request.Fingerprint}\t{request.DeviceName}");
                return 0;

            case ["--approve", var deviceId, var fingerprint, var memberId, var memberName, var role]:
                // SingleOrDefault throws InvalidOperationException if two pending requests carry
                // the same device id.
                var asked = me.PendingRequests().SingleOrDefault(r => r.DeviceId == deviceId);
                if (asked is null)
                {
                    Console.Error.WriteLine("no request from " + deviceId);
                    return 2;
                }

                // The role is parsed ignoring case, so "Editor" and "editor" both give
                // MemberRole.Editor.
                me.Approve(asked, fingerprint, memberId, memberName,
                    Enum.Parse<MemberRole>(role, ignoreCase: true));
                Console.WriteLine(deviceId + " added to " + memberName);
                return 0;

            case ["--remove", var deviceId]:
                me.RemoveDevice(deviceId);
                Console.WriteLine(deviceId + " removed");
                return 0;

            case ["--sync"]:
                // The command line has no UI loop, so the sync is awaited by blocking on its task.
                var report = SyncService.Instance.SyncAsync().GetAwaiter().GetResult();
                // A null report means no sync happened; the service's last error is shown if set,
                // otherwise the device status explains why.
                if (report is null)
                {
                    Console.Error.WriteLine(SyncService.Instance.LastError?.Message
                        ?? $"not synced: this device is {me.Status}");
                    return 2;
                }

                Console.WriteLine($"applied {report.Applied}, refused {report.Refused}, "
                    + $"conflicts {report.Conflicts}, waiting {report.Waiting}");
                // A rejected member list is reported but still ends with exit code 0, since the
                // rest of the sync ran.
                if (report.MemberListRejected is { } why)
                    Console.WriteLine("member list in the folder not believed: " + why);
                return 0;

            case ["--seed", var seedFolder]:
                return Seed(seedFolder);
        }

        Console.Error.WriteLine(Usage);
        return 1;
    }

    /// <summary>
    /// Unreadable seed input exits with 1, and an import refused with InvalidOperationException
    /// exits with 2.
    /// </summary>
    private static int Seed(string folder)
    {
        SeedFolder seed;
        try
        {
            // Only these four exception types are caught; any other failure while loading
            // propagates.
            seed = SeedFolder.Load(folder);
        }
        catch (Exception error) when (error is SeedException or IOException
            or UnauthorizedAccessException or JsonException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }

        try
        {
            // The database is disposed when this block ends, after the import has finished or
            // thrown.
            using var db = AppServices.OpenDb();
            var summary = Importer.ImportAsync(db, seed, DateTimeOffset.Now).GetAwaiter().GetResult();
            Console.WriteLine($"{summary} -> {AppServices.DatabaseFile}");
            return 0;
        }
        catch (InvalidOperationException error)
        {
            Console.Error.WriteLine(error.Message);
            return 2;
        }
    }
}
