using System.Security.Cryptography;
using System.Text;

namespace Trail.Sync;

/// <summary>
/// A paper key: it opens again the record keys of a space for a device that lost its own keys.
/// 
/// The key under the paper is derived from it (HKDF with a fresh salt).
/// Typing is forgiving of separators, case and look-alike characters, since people retype these.
/// </summary>
public static class RecoveryCode
{
   public const string Recipient = "recovery";

   /// <summary>
   /// Thirty-two symbols give five bits each.
   /// </summary>
   private const string Symbols = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford: no I, L, O, U.

   /// <summary>52 characters in groups of four: 32 bytes and four bits of padding.</summary>
   private const int Length = 52;

   private static readonly byte[] Info = Encoding.UTF8.GetBytes("trailapp recovery v1");

   public static string New() => Format(RandomNumberGenerator.GetBytes(32));

   public static string Format(byte[] secret)
   {
      if (secret.Length != 32)
         throw new ArgumentException("A recovery code is 32 bytes.", nameof(secret));

      StringBuilder code = new(Length + Length / 4);
      int buffer = 0;
      int bits = 0;
      int written = 0;
      // One zero byte is appended so the last four secret bits fill a full five-bit symbol: 33
      // bytes give 264 bits, of which 52 symbols use 260.
      foreach (byte b in secret.Append((byte)0)) // 260 bits, the four at the end standing for nothing.
      {
         buffer = (buffer << 8) | b;
         bits += 8;
         while (bits >= 5 && written < Length)
         {
            // A dash goes before every fourth symbol after the first, giving thirteen groups of
            // four.
            if (written > 0 && written % 4 == 0)
               code.Append('-');
            code.Append(Symbols[(buffer >> (bits - 5)) & 31]);
            bits -= 5;
            written++;
         }
      }
      return code.ToString();
   }

   /// <summary>null when it is not one.</summary>
   public static byte[] Parse(string typed)
   {
      // Separators and spaces drop out, case folds up, and I, L and O read as 1 and 0; U still has
      // no symbol and makes the code invalid.
      char[] value = typed.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)
         .Select(c => c switch { 'I' or 'L' => '1', 'O' => '0', _ => c }).ToArray();
      if (value.Length != Length)
         return null;

      List<byte> bytes = new(33);
      int buffer = 0;
      int bits = 0;
      foreach (char c in value)
      {
         int digit = Symbols.IndexOf(c);
         if (digit < 0)
            return null;

         buffer = (buffer << 5) | digit;
         bits += 5;
         // Each time eight bits gather, one byte is taken out and only the leftover bits are kept,
         // so the buffer never grows past twelve bits.
         if (bits >= 8)
         {
            bytes.Add((byte)(buffer >> (bits - 8)));
            bits -= 8;
            buffer &= (1 << bits) - 1;
         }
      }
      // 52 symbols yield 32 whole bytes; the four padding bits never fill a byte and are dropped.
      return bytes.Count < 32 ? null : bytes.Take(32).ToArray();
   }

   /// <summary>Seals a fresh agreement key under a key derived from the code.</summary>
   public static SpaceRecovery Make(string code)
   {
      byte[] secret = Parse(code) ?? throw new ArgumentException("Not a recovery code.", nameof(code));
      using AgreementKey pair = AgreementKey.Create();
      byte[] salt = RandomNumberGenerator.GetBytes(16);
      var (nonce, data) = SpaceCrypto.Seal(KeyFrom(secret, salt), Encoding.ASCII.GetBytes(pair.Export()), Info);
      return new SpaceRecovery(pair.PublicKey, Convert.ToBase64String(salt), Convert.ToBase64String(nonce), Convert.ToBase64String(data));
   }

   /// <summary>Every record key the paper opens, empty when there was never one or it is not the paper that was written (a changed code fails authentication and is nothing at all).</summary>
   public static IReadOnlyDictionary<int, byte[]> Keys(SpaceEncryption encryption, string code)
   {
      if (encryption?.Recovery is not { } recovery || Parse(code) is not { } secret)
         return new Dictionary<int, byte[]>();

      try
      {
         byte[] exported = SpaceCrypto.Open(KeyFrom(secret, Convert.FromBase64String(recovery.Salt)), Convert.FromBase64String(recovery.Nonce), Convert.FromBase64String(recovery.Data), Info);
         if (exported == null)
            return new Dictionary<int, byte[]>();

         using AgreementKey pair = AgreementKey.Import(Encoding.ASCII.GetString(exported));
         // The opened key must match the public key stored with it; a mismatch yields no keys
         // rather than keys for the wrong pair.
         return pair.PublicKey != recovery.PublicKey
            ? new Dictionary<int, byte[]>()
            : SpaceCrypto.KeysFor(encryption, Recipient, pair);
      }
      catch (Exception ex) when (ex is FormatException or CryptographicException)
      {
         return new Dictionary<int, byte[]>();
      }
   }

   private static byte[] KeyFrom(byte[] secret, byte[] salt) => HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, Info);
}
