using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine;
using Trail.Licensing;
using Trail.Sync;
using Trail.Ui;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>A task as the home page shows it, with the file and line it came from.</summary>
public record TaskView(string Text, string When, string Priority, string Path, int Line)
{
	/// <summary>
	/// Optional extra text; null when the task has none.
	/// </summary>
	public string? About { get; init; }

	public Guid Uid { get; init; }
}

/// <summary>A bill as the home page shows it.</summary>
public record BillView(string Title, string Company, string Amount, string When, bool Late)
{
	/// <summary>
	/// Empty when the bill has no file behind it.
	/// </summary>
	public string Path { get; init; } = "";
}

/// <summary>A ticket as the home page shows it.</summary>
public record HomeTicketView(Guid Uid, string Number, string Title, string Meta, string? Prio)
{
	/// <summary>
	/// Lets the view hide the priority badge when a ticket has none.
	/// </summary>
	public bool HasPrio => Prio is not null;
}
