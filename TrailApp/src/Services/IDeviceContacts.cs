/*
 * Device contacts, grouped by account: request access, check a limited-access flag, read vCard
 * entries and cards, and save, unmark or delete cards. Groups can be listed, created, renamed and
 * removed, and cards can be added to or taken out of them. Save returns the stored DeviceCard,
 * MakeGroup returns a string, and the other mutators return a bool.
 */
using Trail.Engine.People;

namespace TrailApp.Services;

public interface IDeviceContacts
{
    Task<bool> RequestAccessAsync();
    bool IsLimited { get; }
    IReadOnlyList<DeviceContactAccount> Accounts();
    IReadOnlyList<VCardEntry> Read(string account);
    IReadOnlyList<DeviceCard> Cards(string account);
    /// <summary>
    /// The photo parameter defaults to null, so a card can be saved without an image.
    /// </summary>
    DeviceCard Save(string account, string id, PublishedCard card, byte[]? photo = null);
    bool Unmark(string id);
    bool Delete(string id);
    IReadOnlyList<DeviceGroup> Groups(string account);
    string MakeGroup(string account, string name);
    bool RenameGroup(string id, string name);
    bool RemoveGroup(string id);
    bool SetMember(string group, string card, bool member);
}
