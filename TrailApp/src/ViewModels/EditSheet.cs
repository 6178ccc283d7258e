using System.Collections;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TrailApp.ViewModels;

/// <summary>Marks a property of an editor's view model as something the user has not edited, so <see cref="UnsavedChanges" /> leaves it out.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NotAnEditAttribute : Attribute;

/// <summary>
/// Whether what is on screen is still what was opened, so closing can ask first instead of throwing the edit away.
/// Opened records what the sheet holds and Closed forgets it; what still differs when the user presses leave is a change.
/// </summary>
public sealed partial class UnsavedChanges : ObservableObject
{
    // The properties walked for each type, found once per type.
    private static readonly Dictionary<Type, PropertyInfo[]> HeldCache = [];

    private Func<object?> _read;

    private Action _close;

    private IReadOnlyList<object>? _opened;

    // How many levels of held view models a walk looks into.
    private const int Levels = 6;

    /// <summary>True while the guard is waiting on a Leave or Keep-editing decision.</summary>
    [ObservableProperty]
    public partial bool IsAsking { get; set; }

    /// <summary>Takes how to read what is shown and how to close it.</summary>
    public UnsavedChanges(Func<object?> read, Action close)
    {
        // The closure is called on every check, so each comparison reads the live state rather
        // than a copy taken here.
        _read = read;
        _close = close;
    }

    /// <summary>Records what is shown now.</summary>
    public void Opened()
    {
        _opened = EditState.Of(_read());
        IsAsking = false;
    }

    /// <summary>Forgets what was shown, so the next opening of the same screen is counted afresh.</summary>
    public void Closed()
    {
        _opened = null;
        IsAsking = false;
    }

    /// <summary>True when what is shown is no longer what was opened.</summary>
    public bool HasChanges
    {
        get
        {
            var was = _opened;

            // A guard never opened, or already closed, reports no changes, so Leave closes at
            // once.
            return was is not null && !was.SequenceEqual(EditState.Of(_read()));
        }
    }

    /// <summary>Asks to close and, when that needs confirming, shows the prompt instead.</summary>
    [RelayCommand]
    public void Leave()
    {
        // Checked at the moment of leaving, so changes undone before pressing leave count as none.
        if (HasChanges)
            IsAsking = true;
        else
            Discard();
    }

    /// <summary>Closes and throws what was shown away.</summary>
    [RelayCommand]
    private void Discard()
    {
        // Forgetting the opened state before the close callback runs means a close that reopens
        // the sheet records afresh.
        Closed();
        _close();
    }

    /// <summary>Backs out of the prompt and carries on with what was shown.</summary>
    [RelayCommand]
    private void KeepEditing() => IsAsking = false;

    /// <summary>Every guard reachable from the root through properties that hold observable objects.</summary>
    public static IEnumerable<UnsavedChanges> Within(object root)
    {
        // Reference equality, so two view models that compare equal are still both walked and a
        // cycle of references ends.
        HashSet<object> seen = new(ReferenceEqualityComparer.Instance);
        List<UnsavedChanges> found = [];
        Walk(root, 0, seen, found);
        return found;
    }

    /// <summary>Collects the guards below one object, each object visited once, up to <see cref="Levels" /> levels deep.</summary>
    private static void Walk(object at, int level, HashSet<object> seen, List<UnsavedChanges> found)
    {
        if (!seen.Add(at))
            return;

        // The walk stops at a guard, so guards held beneath another guard's own objects are not
        // collected.
        if (at is UnsavedChanges hit)
        {
            found.Add(hit);

            return;
        }

        // The root is level 0, so guards up to six levels below it are found and nothing deeper.
        if (level >= Levels)
            return;

        foreach (var p in Held(at.GetType()))
        {
            object? value;

            try
            {
                // A getter that throws is reflected as TargetInvocationException; that property is
                // skipped and the rest are still walked.
                value = p.GetValue(at);
            }
            catch (TargetInvocationException)
            {
                continue;
            }

            if (value is not null)
                Walk(value, level + 1, seen, found);
        }
    }

    /// <summary>The public, non-indexed properties of a type whose type is an ObservableObject.</summary>
    private static PropertyInfo[] Held(Type type)
    {
        // The cache is shared by every walk, so reads and fills are under one lock.
        lock (HeldCache)
            return HeldCache.TryGetValue(type, out var known)
                ? known
                : HeldCache[type] = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0 &&
                        p.GetMethod is { IsPublic: true })
                    .Where(p => typeof(ObservableObject).IsAssignableFrom(p.PropertyType))
                    .ToArray();
    }
}

/// <summary>An editor's screen whose unsaved changes are guarded by <see cref="UnsavedChanges" />.</summary>
public abstract class EditSheet : ViewModelBase
{
    private bool _isOpen;

    protected EditSheet()
    {
        // The sheet reads itself, so every edited property of the sheet and its nested view models
        // is compared.
        Unsaved = new UnsavedChanges(() => this, Discarded);
    }

    /// <summary>The guard over what the sheet holds.</summary>
    [NotAnEdit]
    public UnsavedChanges Unsaved { get; }

    /// <summary>Whether the sheet is open; opening records what it holds, closing forgets it.</summary>
    [NotAnEdit]
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // The guard is told before the flag changes, so the snapshot is taken of what the
            // sheet holds as it opens.
            if (value)
                Unsaved.Opened();
            else
                Unsaved.Closed();

            SetProperty(ref _isOpen, value);
        }
    }

    /// <summary>Records what the sheet holds again once an open is settled, if the sheet is open.</summary>
    protected void Settled()
    {
        // Data loaded after opening would otherwise count as a user edit; recording again makes it
        // the new starting point.
        if (IsOpen)
            Unsaved.Opened();
    }

    /// <summary>Closes the sheet once what it held has been thrown away.</summary>
    protected virtual void Discarded()
    {
        IsOpen = false;
    }
}
