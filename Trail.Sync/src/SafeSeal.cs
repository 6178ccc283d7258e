using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Trail.Sync;

/// <summary>
/// A Tresor field is sealed on its own, with a nonce per field.
/// 
/// The key number travels with the value, so opening it needs only the keys: opening is a decryption, not a question put to the database.
/// </summary>
public static class SafeSeal
{
   public const string Prefix = "sealed:v1:";

   public static bool IsSealed(string value) => value?.StartsWith(Prefix, StringComparison.Ordinal) == true;

   public static string Seal(int keyId, byte[] key, Guid record, string field, string plain)
   {
      var (nonce, data) = SpaceCrypto.Seal(key, Encoding.UTF8.GetBytes(plain), Context(record, field, keyId));
      return $"{Prefix}{keyId.ToString(CultureInfo.InvariantCulture)}:{Convert.ToBase64String(nonce)}:{Convert.ToBase64String(data)}";
   }

   public static string Open(IReadOnlyDictionary<int, byte[]> keys, Guid record, string field, string value)
   {
      if (! IsSealed(value))
         return null;

      // A sealed value reads "sealed:v1:<key id>:<nonce base64>:<data base64>"; any other part
      // count, an unknown key id or bad base64 opens to null.
      var parts = value[Prefix.Length..].Split(':');
      if (parts.Length != 3 || ! int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int keyId) || !keys.TryGetValue(keyId, out byte[] key))
         return null;

      try
      {
         byte[] plain = SpaceCrypto.Open(key, Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[2]), Context(record, field, keyId));
         return plain == null ? null : Encoding.UTF8.GetString(plain);
      }
      catch (FormatException)
      {
         return null;
      }
   }

   /// <summary>
   /// Record, field and key number are bound in as context, so a sealed value copied to another
   /// record or field, or relabelled with another key id, fails to open.
   /// </summary>
   private static byte[] Context(Guid record, string field, int keyId) =>
      Encoding.UTF8.GetBytes($"trailapp safe field v1|{record:D}|{field}|{keyId.ToString(CultureInfo.InvariantCulture)}");
}
