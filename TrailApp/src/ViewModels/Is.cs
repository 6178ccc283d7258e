/*
 * Converters for bindings that turn a ContactFilter into true only when it equals the named value,
 * so Is.People yields true for ContactFilter.People.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TrailApp.ViewModels;

public static class Is
{
    public static IValueConverter All { get; } =
        new FuncValueConverter<ContactFilter, bool>(f => f == ContactFilter.All);

    public static IValueConverter People { get; } =
        new FuncValueConverter<ContactFilter, bool>(f => f == ContactFilter.People);

    public static IValueConverter Companies { get; } =
        new FuncValueConverter<ContactFilter, bool>(f => f == ContactFilter.Companies);
}
