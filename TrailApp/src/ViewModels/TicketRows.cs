/*
 * Shapes tickets and comments for binding: TicketRow turns a ticket's nullable fields into strings
 * and flags, TicketGroup holds rows under a stage and label, and CommentRow runs an edit cycle
 * where Edit copies Text into Draft, Cancel discards it, and SaveAsync hands the trimmed Draft to
 * the save delegate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Tickets;

namespace TrailApp.ViewModels;

public sealed record TicketRow(Guid Uid, Ticket Ticket, string Meta, int Comments)
{
    public string Number     => Ticket.Number ?? "";
    public string Title      => Ticket.Title;
    public string Prio       => Ticket.Prio ?? "";
    public bool   HasPrio    => Ticket.Prio != null;
    /// <summary>
    /// Matches only the exact strings "Critical" and "High", so a null or differently cased
    /// priority is not urgent.
    /// </summary>
    public bool   IsUrgent   => Ticket.Prio is "Critical" or "High";
}

public sealed record TicketGroup(string Stage, string Label, IReadOnlyList<TicketRow> Rows);

/// <summary>One comment, as the discussion panel renders it. With a <c>save</c> delegate
/// it edits in place.</summary>
public sealed partial class CommentRow : ObservableObject
{
    private readonly Func<CommentRow, string, Task>? _save;

    public CommentRow(Guid uid, string author, string when, string text,
                      Func<CommentRow, string, Task>? save = null)
    {
        _save   = save;
        Uid     = uid;
        Author  = author;
        When    = when;
        Text    = text;
        _draft  = "";
    }

    public Guid   Uid    { get; }
    public string Author { get; }
    public string When   { get; }
    public string Text   { get; }

    /// <summary>Only a row given a save delegate may be edited.</summary>
    public bool CanEdit => _save != null;

    /// <summary>
    /// Setting IsEditing also notifies ShowsText and ShowsEdit, so the view updates both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsText), nameof(ShowsEdit))]
    private bool _isEditing;

    [ObservableProperty] private string _draft;

    public bool ShowsText => !IsEditing;
    public bool ShowsEdit => CanEdit && !IsEditing;

    [RelayCommand]
    private void Edit()
    {
        if (!CanEdit) return;
        Draft     = Text;
        IsEditing = true;
    }

    [RelayCommand]
    private void Cancel() => IsEditing = false;

    [RelayCommand]
    private async Task SaveAsync()
    {
        var text = Draft.Trim();
        // A blank or whitespace-only draft is ignored and the editor stays open, while unchanged
        // text skips the delegate but still closes it.
        if (!IsEditing || _save == null || text.Length == 0) return;
        if (text != Text) await _save(this, text);
        // Runs after the awaited save, so a throwing delegate leaves the row in edit mode.
        IsEditing = false;
    }
}
