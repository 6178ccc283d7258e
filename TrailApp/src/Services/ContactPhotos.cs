namespace TrailApp.Services;

/// <summary>
/// A card's photo, as a vCard carries it (base64), kept among the contacts' pictures where the contact
/// sheet looks for them.
/// </summary>
public static class ContactPhotos
{
    /// <summary>Where contact photos are kept among the attachments.</summary>
    public const string Folder = "_resources/contacts";

    /// <summary>
    /// Keeps the photo under the contact's title and returns the name it is kept under; null where there
    /// is no photo, it does not decode, or it could not be written.
    /// </summary>
    public static string? Keep(string? photo, string title)
    {
        if (string.IsNullOrWhiteSpace(photo)) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(photo); }
        catch (FormatException) { return null; }
        if (bytes.Length == 0) return null;

        // The file is named after the contact, so the kept picture reads as whose it is.
        var name = string.Concat(title.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var folder = Directory.CreateTempSubdirectory("contact-photo-");
        var file = Path.Combine(folder.FullName, (name.Length > 0 ? name : "photo") + Extension(bytes));
        try
        {
            File.WriteAllBytes(file, bytes);
            return AppServices.AddAttachment(file, Folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Problems.Log(e);
            return null;
        }
        finally
        {
            try { folder.Delete(recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Problems.Log(e); }
        }
    }

    /// <summary>The picture's kind, read from its first bytes.</summary>
    private static string Extension(byte[] bytes) => bytes switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => ".png",
        [0x47, 0x49, 0x46, ..] => ".gif",
        [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] => ".webp",
        _ => ".jpg",
    };
}
