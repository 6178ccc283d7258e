using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TrailApp.ViewModels;

/// <summary>What an editor's screen holds, as a flat list compared when opened and when asked, so a tab can tell whether closing would lose anything.</summary>
public static class EditState
{
    /// <summary>How many levels of nested view models are walked.</summary>
    private const int Depth = 3;

    /// <summary>What the value holds, flattened into a list that can be compared.</summary>
    public static IReadOnlyList<object> Of(object? value)
    {
        List<object> state = [];
        Add(state, value, 0, top: true);

        return state;
    }

    // A collection counts its members and then their number; a view model counts its edited properties, down to Depth levels; anything else counts as itself.
    private static void Add(List<object> into, object? value, int depth, bool top = false)
    {
        // Nulls, strings and value types are compared by value; null is kept so a cleared field
        // still differs.
        if (value is null || value is string or ValueType)
        {
            into.Add(value!);

            return;
        }

        if (value is IEnumerable many)
        {
            var count = 0;

            foreach (var member in many)
            {
                Add(into, member, depth + 1);
                count++;
            }

            // Adding the count after the members means one list with an extra member never matches
            // a shorter list followed by other values.
            into.Add(count);
        }
        else if (value is ObservableObject && (top || depth > 0) && depth < Depth)
        {
            foreach (var property in Edited(value.GetType()))
            {
                var held = property.GetValue(value);

                // Lists held by a view model are expanded at the same depth; other values, view
                // models included, are added as themselves.
                if (held is IEnumerable and not string)
                    Add(into, held, depth);
                else
                    into.Add(held!);
            }
        }
        else
            into.Add(value);
    }

    /// <summary>The properties a view model counts as an edit: public, readable and not indexed, not marked <see cref="NotAnEditAttribute" /> nor named Message, and either publicly writable or holding an ObservableCollection, ordered by name.</summary>
    private static PropertyInfo[] Edited(Type type)
    {
        lock (Cache)
            return Cache.TryGetValue(type, out var known)
                ? known
                : Cache[type] = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod is { IsPublic: true })
                    .Where(p => p.GetCustomAttribute<NotAnEditAttribute>() is null && p.Name != "Message")
                    .Where(p => p.SetMethod is { IsPublic: true } || IsEditableList(p.PropertyType))
                    .OrderBy(p => p.Name, StringComparer.Ordinal)
                    .ToArray();
    }

    /// <summary>Whether the type is or derives from an ObservableCollection.</summary>
    private static bool IsEditableList(Type type)
    {
        for (var at = type; at is not null; at = at.BaseType)
        {
            // Walking the base types also accepts classes derived from ObservableCollection, which
            // have their own generic definition.
            if (at.IsGenericType && at.GetGenericTypeDefinition() == typeof(ObservableCollection<>))
                return true;
        }

        return false;
    }

    /// <summary>The edited properties found for each type.</summary>
    private static readonly Dictionary<Type, PropertyInfo[]> Cache = [];
}
