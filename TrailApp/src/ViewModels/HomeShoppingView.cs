using System;

namespace TrailApp.ViewModels;

/// <summary>One pinned shopping list on the home screen. <see cref="Count"/> already carries the "N left" phrasing.</summary>
public record HomeShoppingView(Guid List, string Name, string Count, string Items);
