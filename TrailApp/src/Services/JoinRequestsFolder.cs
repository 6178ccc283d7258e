using Trail.Sync;

namespace TrailApp.Services;

/// <summary>
/// The join requests awaiting this device's answer. Where the <c>requests/</c>
/// folder cannot be listed, the platform is asked once to coordinate it and
/// the listing is tried again. Where the folder still cannot be read, the
/// reason is logged as a problem instead of passing for an empty result.
/// </summary>
public static class JoinRequestsFolder
{
    public static IReadOnlyList<JoinRequest>? Read(DeviceSession device)
    {
        try
        {
            return device.PendingRequests();
        }
        // Only access and I/O failures are answered by listing again.
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return ReadAgain(device, firstFailure: e);
        }
    }

    private static IReadOnlyList<JoinRequest>? ReadAgain(DeviceSession device, Exception firstFailure)
    {
        var root = device.Folder.Root;
        var requests = Path.Combine(root, "requests");
        // The listing is retried only when coordination succeeded; a null platform folder service
        // skips straight to logging.
        if (Platform.Folders?.Coordinate(requests) == true)
        {
            try
            {
                return device.PendingRequests();
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                // The later failure is the one logged, as the inner cause.
                firstFailure = e;
            }
        }
        // Whether the household folder and its changes/ folder can be listed
        // tells a missing grant apart from one for the requests folder alone.
        Problems.Log(new IOException(
            $"The join requests in {requests} cannot be listed (household folder listable: " +
            $"{Listable(root)}, changes listable: {Listable(Path.Combine(root, "changes"))}, " +
            $"{Platform.Folders?.Grant(root) ?? "no platform grant"})",
            firstFailure));
        // Null tells the caller the folder could not be read, unlike an empty list.
        return null;
    }

    private static string Listable(string folder)
    {
        try
        {
            // Listing one entry is enough to show access; an empty folder still returns "yes".
            _ = Directory.EnumerateFileSystemEntries(folder).Any();
            return "yes";
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return "no";
        }
    }
}
