using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;
using Trail.Engine;
using Trail.Engine.Health;
using Trail.Sync;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// The editing sheet for a doctor visit. A plain record of day, doctor,
/// questions, note, where questions are for asking and the note is what
/// came of it. Deleting asks first.
/// </summary>
public partial class HealthVisitEditor(HealthViewModel page) : EditSheet
{
	/// <summary>The visit's id, or null while this is still a new one.</summary>
	[NotAnEdit]
	public Guid? Id { get; private set; }

	/// <summary>What was last saved for this visit. For a new one, null.</summary>
	private Visit? _before;

	/// <summary>Whether this visit has not been saved yet.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Heading))]
	[property: NotAnEdit]
	private bool isNew;

	[ObservableProperty]
	private DateTime? day;

	[ObservableProperty]
	private string doctor = "";

	[ObservableProperty]
	private string questions = "";

	[ObservableProperty]
	private string note = "";

	/// <summary>What kept the visit from being saved.</summary>
	[ObservableProperty]
	[property: NotAnEdit]
	private string message = "";

	/// <summary>Whether the sheet is asking to confirm the deletion.</summary>
	[ObservableProperty]
	[property: NotAnEdit]
	private bool isConfirmingDelete;

	/// <summary>"Visit", or "New visit" for a new one.</summary>
	public string Heading => IsNew ? Loc.T("health.visit.new") : Loc.T("health.visit.title");

	/// <summary>Opens the sheet to a new visit, for today.</summary>
	public void OpenNew(string today)
	{
		Id = null;
		_before = null;
		IsNew = true;
		// The day string must be in yyyy-MM-dd form, or parsing throws.
		Day = DateTime.ParseExact(
			today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
		Doctor = Questions = Note = Message = "";
		IsConfirmingDelete = false;
		IsOpen = true;
	}

	/// <summary>Opens the sheet to <em>visit</em> — an existing one.</summary>
	public void Open(Visit visit)
	{
		Id = visit.Id;
		_before = visit;
		IsNew = false;
		Day = DateTime.ParseExact(
			visit.Day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
		Doctor = visit.Doctor;
		Questions = visit.Questions;
		Note = visit.Note;
		Message = "";
		IsConfirmingDelete = false;
		IsOpen = true;
	}

	/// <summary>Save, which also closes.</summary>
	[RelayCommand]
	private async Task SaveAsync()
	{
		// The day is the only required field; doctor, questions and note may all be empty.
		if (Day is not { } day)
		{
			Message = Loc.T("health.sheet.dayNeeded");
			return;
		}
		var visit = new Visit(
			Id ?? Guid.CreateVersion7(),
			_before?.Person ?? Guid.Empty,
			day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
			Doctor.Trim(),
			Questions.Trim(),
			Note.Trim());

		// The previous version goes along so the page can compare or replace it; a non-null result
		// is a reason to show instead of closing.
		var denial = await page.SaveVisitAsync(visit, _before);
		if (denial is not null)
		{
			Message = denial;
			return;
		}
		IsOpen = false;
	}

	/// <summary>Cancel, which also leaves.</summary>
	[RelayCommand]
	private void Cancel() => Unsaved.Leave();

	/// <summary>Asks before deleting.</summary>
	[RelayCommand]
	private void AskDelete() => IsConfirmingDelete = true;

	/// <summary>Deletes this visit for good, and leaves the sheet.</summary>
	[RelayCommand]
	private async Task DeleteAsync()
	{
		// A new, never-saved visit has nothing to delete, so the sheet just closes.
		if (Id is { } id) await page.DeleteVisitAsync(id);
		IsOpen = false;
	}
}
