using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// The record's attached files (`para.documents`) — listed, opened, added and removed.
/// A file saves at once without waiting for a Save button.
/// </summary>
public partial class RecordDocuments : ObservableObject, IDocumentHolder
{
	/// <summary>The record the files are attached to.</summary>
	private readonly string _about;
	private readonly string _folder;

	public RecordDocuments(string about, string folder, IReadOnlyList<string> paths, bool canEdit)
	{
		_about = about;
		_folder = folder;
		CanEdit = canEdit;
		var items = new ObservableCollection<DocumentItem>();
		foreach (var path in paths.Select(DocumentItem.Of))
			items.Add(path);
		Documents = items;
		Message = "";
	}

	/// <summary>Whether files may be added and removed; a removal that arrives anyway is rejected.</summary>
	public bool CanEdit { get; }

	/// <summary>Every file attached to the record.</summary>
	public ObservableCollection<DocumentItem> Documents { get; }

	[ObservableProperty]
	public partial string Message { get; set; }

	/// <summary>The file dialog, then a replicated edit once the copy landed.</summary>
	[RelayCommand]
	private async Task AddDocumentAsync()
	{
		// Without edit rights or a file picker, the command does nothing and leaves the message
		// unchanged.
		if (!CanEdit || AppServices.Picker is not { } picker)
			return;
		var files = await picker.PickFilesAsync(Loc.T("para.documentsPick"));
		if (files.Count == 0)
			return; // A cancelled dialog names nothing, the list keeps its state.
		Message = "";
		try
		{
			// Files copied before a failure stay listed; the loop stops at the first failing file.
			foreach (var file in files)
				Documents.Add(DocumentItem.Of(AppServices.AddAttachment(file, _folder)));
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			Message = Loc.T("documents.addFailed", error.Message);
		}
		// The write runs even after a failed copy, so the files that did land are recorded.
		await SaveAsync();
	}

	/// <summary>The file stays on disk; only the list entry goes.</summary>
	[RelayCommand]
	private async Task RemoveDocumentAsync(DocumentItem? item)
	{
		// Remove returns false for an item no longer in the list, so a stale click writes nothing.
		if (!CanEdit || item is null || !Documents.Remove(item))
			return; // A stale list hands over an item its view no longer lists — nothing to drop, a view without write keys drops nothing at all.
		await SaveAsync();
	}

	/// <summary>Call-through to the generated command.</summary>
	IRelayCommand<DocumentItem?> IDocumentHolder.RemoveDocumentCommand => RemoveDocumentCommand;

	/// <summary>Opens the file through the document item.</summary>
	[RelayCommand]
	private Task OpenDocumentAsync(DocumentItem? item) => DocumentItem.OpenAsync(item);

	/// <summary>
	/// Writes the documents record: the about statement and the file paths in their order.
	/// An unsigned-in box cannot write, the list still holds in memory.
	/// </summary>
	private async Task SaveAsync()
	{
		await using var db = AppServices.OpenDb();
		// With no writer, nothing is written and no message is shown.
		if (AppServices.WriterFor(db) is { } writer)
			await writer.EditAsync("documents", Mapping.AttachedDocumentsUid(_about), new Dictionary<string, JsonElement>
			{
				["about"] = JsonSerializer.SerializeToElement(_about),
				["documentPaths"] = JsonSerializer.SerializeToElement(Documents.Select(d => d.Path)),
			});
	}
}
