using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

/// <summary>
/// The picture file an image shows, as an attached property: <c>Picture.File="{Binding ...}"</c> sets
/// the image's source from that path through the shared <see cref="PictureConverter"/> cache, and a
/// missing or unreadable file leaves the image empty.
/// </summary>
public static class Picture
{
    public static readonly AttachedProperty<string?> FileProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("File", typeof(Picture));

    static Picture()
    {
        FileProperty.Changed.AddClassHandler<Image>((image, e) =>
            image.Source = PictureConverter.Instance.Convert(e.NewValue, typeof(IImage), null, CultureInfo.InvariantCulture) as IImage);
    }

    public static string? GetFile(Image image) => image.GetValue(FileProperty);

    public static void SetFile(Image image, string? value) => image.SetValue(FileProperty, value);
}
