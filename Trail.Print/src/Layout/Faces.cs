using System;
using System.Collections.Concurrent;
using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>The three faces, loaded from the assembly's own embedded resources.</summary>
public sealed class Faces
{
    private readonly SKTypeface _regular;
    private readonly SKTypeface _medium;
    private readonly SKTypeface _semiBold;
    private readonly ConcurrentDictionary<(int Codepoint, Weight Weight), SKTypeface> _fallback = new();

    /// <summary>
    /// The private constructor keeps Plex the only way to obtain faces.
    /// </summary>
    private Faces(SKTypeface regular, SKTypeface medium, SKTypeface semiBold)
    {
        _regular = regular;
        _medium = medium;
        _semiBold = semiBold;
    }

    /// <summary>The faces the PDF is shaped in: IBM Plex Sans, embedded, loaded at first use.</summary>
    public static Faces Plex => Embedded.Value;

    /// <summary>The face a weight is cut from.</summary>
    public SKTypeface Face(Weight weight) => weight switch
    {
        Weight.Medium => _medium,
        Weight.SemiBold => _semiBold,
        _ => _regular,
    };

    /// <summary>
    /// The face the glyph for a codepoint comes from: the weight's own face where it has
    /// the glyph, otherwise a system face matched for the character, remembered per weight.
    /// </summary>
    public SKTypeface FaceFor(int codepoint, Weight weight)
    {
        // Every weight falls back to its own face, so a glyph the embedded cut lacks is looked up
        // once per codepoint and weight.
        var face = Face(weight);
        return face.ContainsGlyph(codepoint)
            ? face
            : _fallback.GetOrAdd((codepoint, weight),
                key => SKFontManager.Default.MatchCharacter(null,
                    key.Weight is Weight.Regular ? SKFontStyle.Normal : SKFontStyle.Bold,
                    null, key.Codepoint)) ?? face;
    }

    /// <summary>A face and a style, hinted off and kept to the em.</summary>
    public static SKFont Font(SKTypeface face, TextStyle style) =>
        new(face, style.Size, 1, 0)
        {
            SkewX = style.Italic ? -0.2f : 0f,
            Subpixel = true,
            Hinting = SKFontHinting.None,
            LinearMetrics = true,
            Edging = SKFontEdging.Antialias,
        };

    /// <summary>
    /// Lazy loads the three files once, on the first thread to ask, and a throw here is cached and
    /// rethrown on every later use.
    /// </summary>
    private static readonly Lazy<Faces> Embedded = new(() => new Faces(
        Load("IBMPlexSans-Regular.ttf"),
        Load("IBMPlexSans-Medium.ttf"),
        Load("IBMPlexSans-SemiBold.ttf")));

    internal static SKTypeface Load(string name)
    {
        // The resource name is "Fonts." plus the file name, so renaming the embedded file breaks
        // loading at first use of Plex.
        using var stream = typeof(Faces).Assembly.GetManifestResourceStream("Fonts." + name)
                           ?? throw new InvalidOperationException($"The font {name} is not embedded.");
        // The stream is disposed on return, so FromStream must read the font out before then.
        return SKTypeface.FromStream(stream) ?? throw new InvalidOperationException($"The font {name} does not load.");
    }
}
