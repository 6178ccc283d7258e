/*
 * Builds in code the row shown for each place of a travel sheet. Most bindings resolve against the
 * place item set as the row's DataContext: Name, Notes, HasPhoto, Photo.Path and the two photo
 * commands. The remove-place command is the exception and is fetched from the enclosing
 * UserControl. HasPhoto decides which of the photo-strip controls appear. Every localized label
 * goes through SetLocalized.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;

namespace TrailApp.Views.Pages;

public partial class TravelSheets : UserControl
{
    // ---- Place row --------------------------------------------------
    //
    // One place of the sheet: cabin name with a remove button, notes, and
    // a photo thumbnail with choose / change / remove buttons.
    private static Control BuildPlaceRow()
    {
        // The name box takes the star column and stretches, while the remove button in the Auto
        // column keeps its own width. The bottom margin of 10 separates one place row from the
        // next.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 6,
            RowSpacing = 4,
            Margin = new Thickness(0, 0, 0, 10),
        };

        var nameBox = new TextBox();
        grid.Children.Add(nameBox);
        // A binding with only a path and no source resolves against the inherited DataContext,
        // which here is the place item.
        nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        SetLocalized(nameBox, TextBox.PlaceholderTextProperty, "places.cabinName");

        var removePlaceButton = new Button();
        grid.Children.Add(removePlaceButton);
        Grid.SetColumn(removePlaceButton, 1);
        removePlaceButton.Classes.Add("icon");
        // This command lives on the page's view model, not on the place. The binding therefore
        // climbs to the nearest UserControl ancestor and reads DataContext.TravelSheets.Current
        // from there.
        removePlaceButton.Bind(Button.CommandProperty, new Binding("DataContext.TravelSheets.Current.RemovePlaceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty Binding passes the row's own DataContext, the place item, as the command
        // parameter, so the command knows which place to remove.
        removePlaceButton.Bind(Button.CommandParameterProperty, new Binding());
        var closeIcon = new PathIcon();
        removePlaceButton.Content = closeIcon;
        // Binding through GetResourceObservable lets the icon follow later changes to the
        // CloseIcon resource instead of reading it once.
        closeIcon.Bind(PathIcon.DataProperty, closeIcon.GetResourceObservable("CloseIcon"));
        closeIcon.Width = 12;
        closeIcon.Height = 12;

        var notesBox = new TextBox();
        grid.Children.Add(notesBox);
        Grid.SetRow(notesBox, 1);
        Grid.SetColumnSpan(notesBox, 2);
        notesBox.Classes.Add("multi");
        notesBox.MinHeight = 48;
        notesBox.Bind(TextBox.TextProperty, new Binding("Notes"));

        var photoRow = new StackPanel();
        grid.Children.Add(photoRow);
        Grid.SetRow(photoRow, 2);
        Grid.SetColumnSpan(photoRow, 2);
        photoRow.Orientation = Orientation.Horizontal;
        photoRow.Spacing = 8;
        photoRow.Margin = new Thickness(0, 4, 0, 0);

        var thumbnail = new Border();
        photoRow.Children.Add(thumbnail);
        thumbnail.CornerRadius = new CornerRadius(6);
        // Clipping makes the image respect the rounded corners. With UniformToFill, a photo that
        // does not match the 96x64 box fills it and the overflow is cut off.
        thumbnail.ClipToBounds = true;
        thumbnail.Width = 96;
        thumbnail.Height = 64;
        thumbnail.Bind(Border.BackgroundProperty, thumbnail.GetResourceObservable("RaisedBrush"));
        thumbnail.Bind(IsVisibleProperty, new Binding("HasPhoto"));
        var photo = new Image();
        thumbnail.Child = photo;
        photo.Bind(Picture.FileProperty, new Binding("Photo.Path"));
        photo.Stretch = Stretch.UniformToFill;

        var chooseButton = new Button();
        photoRow.Children.Add(chooseButton);
        chooseButton.VerticalAlignment = VerticalAlignment.Center;
        SetLocalized(chooseButton, ContentControl.ContentProperty, "pictures.choose");
        // The choose and change buttons run the same ChoosePhotoCommand and differ only in label
        // and visibility.
        chooseButton.Bind(Button.CommandProperty, new Binding("ChoosePhotoCommand"));
        // The "!" prefix negates HasPhoto. When it is true or false, exactly one of choose or
        // change is visible.
        chooseButton.Bind(IsVisibleProperty, new Binding("!HasPhoto"));

        var changeButton = new Button();
        photoRow.Children.Add(changeButton);
        changeButton.VerticalAlignment = VerticalAlignment.Center;
        SetLocalized(changeButton, ContentControl.ContentProperty, "pictures.change");
        changeButton.Bind(Button.CommandProperty, new Binding("ChoosePhotoCommand"));
        changeButton.Bind(IsVisibleProperty, new Binding("HasPhoto"));

        var removePhotoButton = new Button();
        photoRow.Children.Add(removePhotoButton);
        removePhotoButton.VerticalAlignment = VerticalAlignment.Center;
        SetLocalized(removePhotoButton, ContentControl.ContentProperty, "pictures.remove");
        removePhotoButton.Bind(Button.CommandProperty, new Binding("RemovePhotoCommand"));
        removePhotoButton.Bind(IsVisibleProperty, new Binding("HasPhoto"));

        return grid;
    }

    // Applies a localized text: bound when the extension yields a binding, set otherwise.
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocExtension(key).ProvideValue(null!);
        // A binding result ties the property to the localization source. Any other value is stored
        // once as a local value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
