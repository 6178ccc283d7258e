using System;
using System.Collections.Generic;

namespace Trail.Engine.People;

// A contact group we last wrote: its list identifier, its name, and the address book unique IDs of its published members.
public sealed record PublishedGroup(Guid List, string Name, IReadOnlyList<string> Members);
