using System.Collections.Generic;

namespace Trail.Engine.People;

// A contact group already held on the phone: its address book unique ID, the name shown for it, and the unique IDs of its
// members.
public sealed record DeviceGroup(string Id, string Name, IReadOnlyList<string> Members);
