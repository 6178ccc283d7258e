/*
 * Builds this page's content in code from the MainWindowViewModel found in DataContext, clearing
 * and refilling the EmergencyLines panel on each render. The first table lists the families from
 * GuestsWithEmergencyInfo, one row per member, under a category row whenever the category changes.
 * Non-instructors also get a hardness column and a stacked detail column (wake-up time, allergies,
 * medication, first emergency contact, phone, mobile, email). The second part lists
 * GuestsWithoutEmergencyInfo under a fixed title, or shows a success message when that sequence is
 * empty. In each table method, local functions share a grid reference and a running row index, so
 * every added row must advance that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using TrailApp.ViewModels;
using TrailApp.ViewModels.Pages;

namespace TrailApp.Views.Pages;

public partial class NotfallPage : UserControl
{
    /// <summary>
    /// Draws once at construction, and re-renders later only if a MainWindowViewModel was already
    /// the DataContext at this point.
    /// </summary>
    public NotfallPage()
    {
        InitializeComponent();
        // RenderLines returns without drawing anything when DataContext is not yet a
        // MainWindowViewModel, so this first call can leave the panel empty.
        RenderLines();

        if (DataContext is MainWindowViewModel vm)
        {
            // Each change to WaitingMessages rebuilds both tables from scratch. The subscription
            // is attached only inside this check, so it is made only when the view model is
            // present during construction.
            vm.WaitingMessages.CollectionChanged += (_, _) => RenderLines();
        }
    }

    /// <summary>
    /// Rebuilds the whole page: both table methods append to the same EmergencyLines panel, so
    /// clearing first is what stops a re-render from stacking a second copy under the first.
    /// </summary>
    private void RenderLines()
    {
        // Without the view model there are no guest lists to read, so the existing content is left
        // untouched.
        if (DataContext is not MainWindowViewModel vm) return;
        this.FindControl<StackPanel>("EmergencyLines").Children.Clear();
        // The order fixes the layout: the emergency grid is appended first, and the watch list
        // with its title goes below it.
        AddEmergencyTable(vm.GuestsWithEmergencyInfo, vm);
        AddToWatchTable(vm.GuestsWithoutEmergencyInfo, vm);
    }

    /// <summary>
    /// Fills one four-column grid: a header row, then for each family a category row when the
    /// category differs from the previous family's, then one row per member. Category rows are
    /// skipped for instructors, and so are the hardness and detail columns.
    /// </summary>
    private void AddEmergencyTable(IEnumerable<GuestFamily> families, MainWindowViewModel vm)
    {
        var panel = this.FindControl<StackPanel>("EmergencyLines");
        // Created on demand by EnsureGrid, so every local function that adds a row calls
        // EnsureGrid before touching the grid.
        Grid? grid = null;
        // Next free grid row. Each helper adds a RowDefinition, places its controls at this index
        // and then increments it, which keeps definitions and indices in step.
        int row = 0;
        // Holds the raw normalized category of the previous family, not the localized label, so
        // the grouping comparison does not depend on the localization.
        string? lastCategory = null;

        // Creates the grid and appends it to the panel only on the first call. Later calls return
        // at once, so the panel holds only one grid for this table.
        void EnsureGrid()
        {
            if (grid != null) return;
            // The name column takes the remaining width. Room and hardness get 120 pixels each and
            // the detail column 260 pixels, so the four columns span exactly the indices 0 to 3
            // that the row code uses.
            grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(120, GridUnitType.Pixel),
                    new ColumnDefinition(120, GridUnitType.Pixel),
                    new ColumnDefinition(260, GridUnitType.Pixel),
                },
            };
            panel.Children.Add(grid);
        }

        // Adds a full-width label row without a border. Its only caller is AddHeader, which passes
        // null, so the label shown is the localized NotSet text.
        void AddHeaderRow(string? category)
        {
            var isInstructor = vm.IsInstructor;
            // Instructors get no label rows. Because row is not incremented here either, the
            // member rows close up under the header.
            if (isInstructor) return;
            EnsureGrid();
            grid!.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var panel2 = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
            panel2.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(category) ? TrailApp.Services.LocalizationManager.Instance.T("NotSet") : category,
                FontSize = 12.5,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6E5FA0")),
            });

            // Spanning all four columns lets the label stretch across the table instead of being
            // clipped to the name column.
            Grid.SetRow(panel2, row);
            Grid.SetColumn(panel2, 0);
            Grid.SetColumnSpan(panel2, 4);
            grid!.Children.Add(panel2);
            row++;
        }

        // Adds the bordered category divider above a group of families. Null or empty input falls
        // back to the localized NotSet text, the same fallback the caller applies before calling.
        void AddCategoryRow(string? category)
        {
            var isInstructor = vm.IsInstructor;
            if (isInstructor) return;
            EnsureGrid();
            grid!.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var borderCategory = new Border
            {
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#444E69D6")),
                BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#666E5FA0")),
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                CornerRadius = new Avalonia.CornerRadius(4),
            };

            var panel2 = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
            panel2.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(category) ? TrailApp.Services.LocalizationManager.Instance.T("NotSet") : category,
                FontSize = 12.5,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Margin = new Avalonia.Thickness(0,0,0,5),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6E5FA0")),
            });

            borderCategory.Child = panel2;
            Grid.SetRow(borderCategory, row);
            Grid.SetColumn(borderCategory, 0);
            Grid.SetColumnSpan(borderCategory, 4);
            grid!.Children.Add(borderCategory);
            row++;
        }
        // Takes the first member category that is not null or whitespace, else the primary guest's
        // category. Example: member categories null, "  ", "Kanuten" give "Kanuten". If every
        // member's category is blank, the primary guest's value is returned even if it is blank
        // too.
        static string? GetGroupCategory(GuestFamily family)
            => family.Members
                .Select(member => member.TrailGroupCategory)
                .FirstOrDefault(category => !string.IsNullOrWhiteSpace(category))
                ?? family.PrimaryGuest.TrailGroupCategory;

        // Runs before the loop and calls EnsureGrid, so the grid and its header row exist even
        // when families is empty. C# allows this call to a local function that is declared further
        // down.
        AddHeader("Name", "Zimmer");
        // Grouping depends on the input order. If families of one category are not adjacent, that
        // category gets a new divider each time it reappears.
        foreach (var family in families)
        {
            
            var category = GetGroupCategory(family);
            // Blank categories are replaced by the localized NotSet text, so all uncategorized
            // families compare equal and share one divider.
            var normalized = string.IsNullOrWhiteSpace(category)
                ? TrailApp.Services.LocalizationManager.Instance.T("NotSet")
                : category;

            // Case-insensitive, so "kanuten" after "Kanuten" continues the same group. Example:
            // categories A, A, B, A produce dividers at the first, third and fourth family.
            if (!string.Equals(lastCategory, normalized, StringComparison.OrdinalIgnoreCase))
            {
                lastCategory = normalized;
                // Four known raw category values are mapped to the localization keys Guests,
                // HikingGroups, KayakGroup and SwimmingGroups. Case is ignored, and any other
                // value is shown unchanged.
                AddCategoryRow(string.Equals(normalized, "Gëscht", StringComparison.OrdinalIgnoreCase)
                    ? TrailApp.Services.LocalizationManager.Instance.T("Guests")
                    : string.Equals(normalized, "Bergwanderer", StringComparison.OrdinalIgnoreCase)
                        ? TrailApp.Services.LocalizationManager.Instance.T("HikingGroups")
                        : string.Equals(normalized, "Kanuten", StringComparison.OrdinalIgnoreCase)
                            ? TrailApp.Services.LocalizationManager.Instance.T("KayakGroup")
                            : string.Equals(normalized, "Badengeleed", StringComparison.OrdinalIgnoreCase)
                                ? TrailApp.Services.LocalizationManager.Instance.T("SwimmingGroups")
                                : normalized);
            }


            // Each member of a family gets its own grid row, so a family with three members adds
            // three rows under the current divider.
            foreach (var member in family.Members)
            {
                EnsureGrid();
                // The RowDefinition is added before any control is placed, so the rowIndex taken
                // next always has a matching row.
                grid!.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // Copied because the local function below reads it through a closure. It fixes the
                // index before row is incremented after the cells are built.
                var rowIndex = row;

                var isInstructor = vm.IsInstructor;
                // Instructors still get name and room cells. The flag only skips the hardness and
                // detail cells inside Avoid.
                Avoid(isInstructor);

                void Avoid(bool isInstructor)
                {
                    // Incremented after each placed cell, so the columns are filled left to right
                    // as 0, 1, then 2, and the detail panel uses 3.
                    var col = 0;


                    // Column 0: Name
                    var nameText = new TextBlock
                    {
                        Text = member.GuestName,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
					    Margin = new Avalonia.Thickness(16,2,0,0)
                    };
                    // The 16-pixel left margin set above indents member names beneath the category
                    // divider.
                    Grid.SetRow(nameText, rowIndex);
                    Grid.SetColumn(nameText, col++);
                    grid.Children.Add(nameText);

                    // Column 1: Zimmer
                    var roomText = new TextBlock
                    {
                        Text = member.RoomDisplay,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
                    };
                    Grid.SetRow(roomText, rowIndex);
                    Grid.SetColumn(roomText, col++);
                    grid.Children.Add(roomText);

                    // For instructors, columns 2 and 3 stay empty in member rows, but the grid
                    // keeps its fixed widths.
                    if (!isInstructor)
                    {
                        // Column 2: Hardness
                        var hardnessText = new TextBlock
                        {
                            Text = member.HardnessCharacter.ToString(),
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                        };
                        // The value is turned into a string as it is, with no fallback.
                        Grid.SetRow(hardnessText, rowIndex);
                        Grid.SetColumn(hardnessText, col++);
                        grid.Children.Add(hardnessText);

                        // Column 3: Contact / Persönlech Informatiounen
                        var contactPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical, Spacing = 2 };

                        // Morgen Fauiwecker
                        var wakeUpText = new TextBlock
                        {
                            Text = member.MorningWakeUpTime ?? "",
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                        };
                        // Null becomes an empty string, so the detail column keeps the same line
                        // positions for every member.
                        contactPanel.Children.Add(wakeUpText);

                        // This line is present only when the member's own category is not blank.
                        // The leading space in its text indents it.
                        if (!string.IsNullOrWhiteSpace(member.TrailGroupCategory))
                        {
                            var passText = new TextBlock
                            {
                                Text = $" {member.TrailGroupCategory}",
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                            };
                            contactPanel.Children.Add(passText);
                        }


                        // Irgend Allergien
                        var allergyText = new TextBlock
                        {
                            Text = member.Allergies ?? "",
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                        };
                        // Null becomes an empty string, the same as for the wake-up time.
                        contactPanel.Children.Add(allergyText);

                        // Medikamenter
                        var medicationText = new TextBlock
                        {
                            Text = member.MedicineDetails ?? "",
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                        };
                        // Null becomes an empty string, so a missing value leaves a blank line
                        // instead of a missing one.
                        contactPanel.Children.Add(medicationText);
                        // Rufnummer
                        var contactText = new TextBlock
                        {
                            Text = member.EmergencyContact.FirstOrDefault() ?? "",
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                        };
                        // Only the first emergency contact is displayed. An empty collection gives
                        // an empty line.
                        contactPanel.Children.Add(contactText);
                        // Telefon
                        string displayPhone;
                        // Falls back from Phone to PhonePublic, then to "-". The label is the
                        // localized "Phone" text, or the literal "Phone" when T returns null.
                        // Example: blank Phone and PhonePublic "555" give the label, ": 555".
                        if (!string.IsNullOrWhiteSpace(member.Phone))
                            displayPhone = (TrailApp.Services.LocalizationManager.Instance.T("Phone") ?? "Phone") + ": " + member.Phone;
                        else if (!string.IsNullOrWhiteSpace(member.PhonePublic))
                            displayPhone = (TrailApp.Services.LocalizationManager.Instance.T("Phone") ?? "Phone") + ": " + member.PhonePublic;
                        else
                            displayPhone = (TrailApp.Services.LocalizationManager.Instance.T("Phone") ?? "Phone") + ": -";
                        // The fixed " Tel: " prefix goes in front of the already labelled string,
                        // so the line reads " Tel: " followed by label, colon and number.
                        var phoneText = new TextBlock
                        {
                            Text = $" Tel: {displayPhone}",
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                        };
                        contactPanel.Children.Add(phoneText);

                        // Handy
                        string displayMobile;
                        // Same fallback chain as the phone: Mobile, then MobilePublic, then "-",
                        // with the localized "Mobile" label or the literal "Mobile" when T returns
                        // null.
                        if (!string.IsNullOrWhiteSpace(member.Mobile))
                            displayMobile = (TrailApp.Services.LocalizationManager.Instance.T("Mobile") ?? "Mobile") + ": " + member.Mobile;
                        else if (!string.IsNullOrWhiteSpace(member.MobilePublic))
                            displayMobile = (TrailApp.Services.LocalizationManager.Instance.T("Mobile") ?? "Mobile") + ": " + member.MobilePublic;
                        else
                            displayMobile = (TrailApp.Services.LocalizationManager.Instance.T("Mobile") ?? "Mobile") + ": -";
                        // The fixed " HP: " prefix goes in front of the labelled mobile string
                        // built above.
                        var mobileText = new TextBlock
                        {
                            Text = $" HP: {displayMobile}",
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                        };
                        contactPanel.Children.Add(mobileText);

                        // Email
                        var emailText = new TextBlock
                        {
                            Text = $" {TrailApp.Services.LocalizationManager.Instance.T("Email")}: {member.Email ?? ""}",
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                        };
                        // Null email becomes an empty string, so the line still shows the label
                        // followed by a colon.
                        contactPanel.Children.Add(emailText);

                        Grid.SetRow(contactPanel, rowIndex);
                        // Three cells have been placed by now, so col is 3, the 260-pixel detail
                        // column.
                        Grid.SetColumn(contactPanel, col);
                        grid.Children.Add(contactPanel);
                    }
                }
                // Incremented for every member, instructor or not, to match the RowDefinition
                // added at the top of this loop body.
                row++;
            }
        }

        // Puts bold name and room titles in columns 0 and 1 of a new first row, then adds the
        // label row. Non-instructors therefore see two rows before the first category divider.
        void AddHeader(string nameHeader, string roomHeader)
        {
            EnsureGrid();
            grid!.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var nameHeaderText = new TextBlock { Text = nameHeader, FontWeight = Avalonia.Media.FontWeight.Bold };
            Grid.SetRow(nameHeaderText, row);
            Grid.SetColumn(nameHeaderText, 0);
            grid.Children.Add(nameHeaderText);
            var roomHeaderText = new TextBlock { Text = roomHeader, FontWeight = Avalonia.Media.FontWeight.Bold, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            Grid.SetRow(roomHeaderText, row);
            Grid.SetColumn(roomHeaderText, 1);
            grid.Children.Add(roomHeaderText);
            row++;
            // For instructors this returns at once, so the table starts directly with the name and
            // room titles.
            AddHeaderRow(null);
        }
    }

    /// <summary>
    /// Appends the second section below the emergency grid: a fixed title, then either a two-column
    /// name and room list grouped by family or a single success message.
    /// </summary>
    private void AddToWatchTable(IEnumerable<GuestFamily> families, MainWindowViewModel vm)
    {
        var panel = this.FindControl<StackPanel>("EmergencyLines");

        // Fetched once and captured by the local functions below, instead of repeating the full
        // path at each lookup as the other method does.
        var locManager = TrailApp.Services.LocalizationManager.Instance;

        // Room Logic Display
        var roomLogicText = new TextBlock
        {
            Text = "Logik Zimmer Zuweisung",
            FontSize = 15,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6E5FA0")),
            Margin = new Avalonia.Thickness(16, 0, 16, 12),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        // The title is added before the check, so it appears whether or not any families are
        // listed.
        panel.Children.Add(roomLogicText);

        // Any() only checks for a first element. The foreach further down enumerates the sequence
        // again from the start.
        if (families.Any())
        {
            var attentionHeader = new TextBlock
            {
                Text = "Individuell Behandlungsfall",
                FontSize = 14.5,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#333")),
                Margin = new Avalonia.Thickness(16, 0, 16, 8)
            };
            panel.Children.Add(attentionHeader);

            // Only name and room columns. The 16-pixel side margin lines the grid up with the
            // title and heading above it.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(120, GridUnitType.Pixel)
                },
                Margin = new Avalonia.Thickness(16, 0)
            };
            // The grid must be in the panel before AddHeader runs, because AddHeader looks up the
            // grid's position to insert the header row in front of it.
            panel.Children.Add(grid);

            // Next grid row for this table, separate from the counter used by the emergency table.
            int row = 0;

            void AddHeaderRow(string category, string hardness)
            {
                grid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto));
                var panel2 = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
  
                // Category TextBlock

                panel2.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(category) ? locManager.T("NotSet") : category,
                    FontSize = 12.5,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6E5FA0"))
                });

                // Hardness TextBlock
                panel2.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(hardness) ? "" : hardness,
                    FontSize = 12.5,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6E5FA0"))
                });

                Grid.SetRow(panel2, row);
                Grid.SetColumn(panel2, 0);
                Grid.SetColumnSpan(panel2, 4);
                grid.Children.Add(panel2);
                row++;
            }

            // Adds a bordered category row showing the category, or the localized NotSet text when
            // it is empty, followed by the hardness in parentheses.
            void AddCategoryRow(string category, string hardness)
            {
                grid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto));
                var borderCategory = new Border
                {
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#444E69D6")),
                    BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#666E5FA0")),
                    BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                    CornerRadius = new Avalonia.CornerRadius(4),
                };

                var panel2 = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
                // Spacing between two text blocks

                panel2.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(category) ? locManager.T("NotSet") : category,
                    FontSize = 12.5,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Margin = new Avalonia.Thickness(0,0,0,5),
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6E5FA0"))
                });

                // The hardness is wrapped in parentheses as given. An empty hardness shows as
                // "()".
                panel2.Children.Add(new TextBlock
                {
                    Text = "(" + hardness + ")",
                    FontSize = 12.5,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6E5FA0"))
                });

                borderCategory.Child = panel2;
                Grid.SetRow(borderCategory, row);
                Grid.SetColumn(borderCategory, 0);
                Grid.SetColumnSpan(borderCategory, 4);
                grid.Children.Add(borderCategory);
                row++;
            }
            // Same rule as the emergency table: the first non-blank member category, else the
            // primary guest's category.
            static string? GetGroupCategory(GuestFamily family)
                => family.Members
                    .Select(member => member.TrailGroupCategory)
                    .FirstOrDefault(category => !string.IsNullOrWhiteSpace(category))
                    ?? family.PrimaryGuest.TrailGroupCategory;

            // In this table the header is a bordered row added straight to the outer panel, not
            // into the grid, so it is inserted just before the grid to sit between the notice
            // heading and the grid.
            AddHeader("Name", "Zimmer");
            // Unlike the emergency table, this loop does not track the previous category, so
            // consecutive families with the same category each get their own divider.
            foreach (var family in families)
            {
                var category = GetGroupCategory(family);
                var normalized = string.IsNullOrWhiteSpace(category)
                    ? locManager.T("NotSet")
                    : category;
                // Only the primary guest's hardness is used, and it labels the whole family's
                // divider.
                var hardness = family.PrimaryGuest.HardnessCharacter.ToString();

                    grid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto));
                    // Divider rows are skipped only when the normalized category is literally
                    // "NotSet" (case ignored). The value compared is either the raw category or
                    // the text returned by T("NotSet").
                    bool test = !string.Equals(normalized, "NotSet", StringComparison.OrdinalIgnoreCase);
                    if (test)
                        AddCategoryRow(normalized,hardness);

                
                // Each member gets a name cell and a right-aligned room cell. The detail column of
                // the emergency table is not repeated here.
                foreach (var member in family.Members)
                {
                    // Taken before row is incremented, so both cells of this member share one
                    // index.
                    var rowIndex = row;

                    // Column 0: Name
                    var nameText = new TextBlock
                    {
                        Text = member.GuestName,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                        Margin = new Avalonia.Thickness(16,2,0,0)
                    };
                    Grid.SetRow(nameText, rowIndex);
                    Grid.SetColumn(nameText, 0);
                    grid.Children.Add(nameText);

                    // Column 1: Zimmer
                    var roomText = new TextBlock
                    {
                        Text = member.RoomDisplay,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
                    };
                    Grid.SetRow(roomText, rowIndex);
                    Grid.SetColumn(roomText, 1);
                    grid.Children.Add(roomText);

                    // Advances once per member, so the next family's divider follows directly
                    // under the last member.
                    row++;
                }
            }

            // Builds the column titles as a bordered strip outside the grid. The two titles sit
            // side by side in a horizontal StackPanel, 12 pixels apart, so they do not follow the
            // grid's column widths.
            void AddHeader(string nameHeader, string roomHeader)
            {
                var borderRow = new Border
                {
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E6E4F0")),
                    CornerRadius = new Avalonia.CornerRadius(4),
                    Margin = new Avalonia.Thickness(16, 8, 16, 0),
                };

                // The horizontal StackPanel puts the room title right after the name title, not
                // over the 120-pixel room column.
                var panel2 = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
                panel2.Children.Add(new TextBlock
                {
                    Text = nameHeader,
                    FontSize = 12.5,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6b4198"))
                });

                panel2.Children.Add(new TextBlock
                {
                    Text = roomHeader,
                    FontSize = 12.5,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6b4198"))
                });

                borderRow.Child = panel2;
                // IndexOf returns the grid's current index, and inserting at that index pushes the
                // grid one place down, so the strip ends up directly above it.
                panel.Children.Insert(panel.Children.IndexOf(grid), borderRow);
            }
        }
        else
        {
            // Shown only when the sequence is empty, in place of the heading, column titles and
            // grid.
            var successText = new TextBlock
            {
                Text = "No guests currently require special room assignment.",
                FontSize = 14,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2e7d32")),
                Margin = new Avalonia.Thickness(16, 20, 16, 0),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            panel.Children.Add(successText);
        }
    }

    // Item template: a text block whose text is bound to a property of the item.
    private static IDataTemplate CreateBoundTextTemplate(string propertyPath)
        => new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(propertyPath));
            return textBlock;
        });
}
