// Part of the stand-ins for the device's own services (Platform.DeviceHealth, DeviceNotifications, DeviceContacts,
// DeviceCalendars, DeviceReminders), a host that a desktop lacks: each stand-in keeps what the device would hold in
// one plain JSON file of its own, beside the keychain stand-in in the user's local data folder.

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TrailApp.Desktop;

/// <summary>One stand-in's file, read afresh on every call, so what the user writes there is seen at once.</summary>
internal sealed class DeviceFile<T>(string name) where T : new()
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // text as the user writes it
        Converters = { new JsonStringEnumConverter() }, // a kind by its name
    };

    /// <summary>The file, in a folder beside (not inside) the app's data folder.</summary>
    public string Where => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NODAtrail device", name);

    /// <summary>What the file holds; a missing file is made first, holding the empty shape for the user to fill.</summary>
    public T Read()
    {
        if (!File.Exists(Where)) Write(new T());
        return JsonSerializer.Deserialize<T>(File.ReadAllText(Where), Json) ?? new T();
    }

    public void Write(T data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Where)!);
        File.WriteAllText(Where, JsonSerializer.Serialize(data, Json));
    }

    /// <summary>Changes what the file holds and writes it back where the change was made.</summary>
    public bool Change(Func<T, bool> change)
    {
        T data = Read();
        if (!change(data)) return false;
        Write(data);
        return true;
    }
}
