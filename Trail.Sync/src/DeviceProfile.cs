/*
 * Reads and writes a device's settings as a JSON file, both sides using the same Change.Json
 * serializer options; Load returns null when the file does not exist.
 */
using System.Text.Json;

namespace Trail.Sync;

/// <summary>
/// Physical device settings, stored separately from the DB.
/// </summary>
public record DeviceProfile
{
   public required string DeviceId { get; init; } = null;
   public required string DeviceName { get; init; } = null;

   public string SharedFolder { get; init; } = null;

   public string OwnerFingerprint { get; init; } = null;

   public Household Trusted { get; init; } = null;

   public static DeviceProfile Load(string file) =>
      File.Exists(file)
         ? JsonSerializer.Deserialize<DeviceProfile>(File.ReadAllBytes(file), Change.Json)
         : null;

   public void Save(string file)
   {
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      // Writing a temporary file and then moving it over the target means a failed write leaves
      // the previous profile intact rather than a partial one.
      string temporary = file + ".tmp";
      File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this, Change.Json));
      File.Move(temporary, file, overwrite: true);
   }
}
