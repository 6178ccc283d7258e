namespace Trail.Sync;

/// <summary>
/// A Tresor entry: the title and the free text, and the login fields besides, which make it a login when any of them is set.
/// 
/// `Urls' holds one address per line, which `UrlList' splits.
/// </summary>
public sealed record SafeNote(Guid Uid, string Title, string Text)
{
   /// <summary>
   /// All login fields start empty rather than null, which IsLogin and UrlList depend on.
   /// </summary>
   public string Group { get; init; } = "";
   public string Urls { get; init; } = "";
   public string Username { get; init; } = "";
   public string Email { get; init; } = "";
   public string Password { get; init; } = "";
   public string Totp { get; init; } = "";

   public bool IsLogin => Urls.Length > 0 || Username.Length > 0 || Email.Length > 0 || Password.Length > 0 || Totp.Length > 0;

   /// <summary>
   /// Blank lines and surrounding spaces are dropped, so "a\n\n b " gives two addresses.
   /// </summary>
   public IReadOnlyList<string> UrlList => [.. Urls.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

   public string Get(string field) => field switch
   {
      "title" => Title,
      "text" => Text,
      "group" => Group,
      "urls" => Urls,
      "username" => Username,
      "email" => Email,
      "password" => Password,
      "totp" => Totp,
      _ => throw new ArgumentException($"'{field}' is not a field of a Tresor entry.", nameof(field)),
   };

   /// <param name="value">The value of one field, by its name.</param>
   public static SafeNote From(Guid uid, Func<string, string> value) => new(uid, value.Invoke("title"), value.Invoke("text"))
   {
      Group = value.Invoke("group"),
      Urls = value.Invoke("urls"),
      Username = value.Invoke("username"),
      Email = value.Invoke("email"),
      Password = value.Invoke("password"),
      Totp = value.Invoke("totp"),
   };
}
