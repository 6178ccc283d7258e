/*
 * Turns styled spans into wrapped lines and draws them on a SkiaSharp canvas. The constructor cuts
 * each span into pieces (words, blanks, newline breaks, or one whole piece for a pill or no-wrap
 * span), and each piece holds runs cut wherever the chosen typeface changes, measured with
 * tracking. Wrap packs the pieces greedily into lines and splits over-long words through Split
 * when breaking is allowed. FinishLine fixes each line's width, height and baseline. Draw later
 * walks the stored lines, aligning each within the construction width and placing runs, pill
 * outlines and link annotations.
 */
using System.Text;
using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>
/// Rich text wrapped within a width. <see cref="Span"/>s are styled pieces of
/// text; pieces break at spaces, and a word too long for the width breaks
/// mid-word. Runs are measured with SkiaSharp.
/// </summary>
public sealed class TextLines
{
    /// <summary>
    /// Alignment and width are read only by Draw, to place each line horizontally; Wrap gets the
    /// width as an argument.
    /// </summary>
    private readonly Align _align;
    private readonly float _width;
    private readonly bool _breakWords;

    /// <summary>
    /// This is the sum of line heights, computed once; an empty line made by a newline counts with
    /// its break piece's height.
    /// </summary>
    public float Height { get; }

    public int LineCount => _lines.Count;

    /// <summary>
    /// This is the widest line's width after trailing blanks are removed, or 0 when there are no
    /// lines.
    /// </summary>
    public float NaturalWidth =>
        _lines.Count == 0
            ? 0f
            : _lines.Max(l => l.Width);

    private readonly List<Line> _lines = new();

    public TextLines(
        IEnumerable<Span> spans, float width,
        Align align = Align.Left, bool breakWords = true)
    {
        _breakWords = breakWords;
        _align = align; _width = width;
        // Pieces is lazy, so ToList measures every piece before wrapping starts. Height must be
        // summed after Wrap has filled the lines.
        var pieces = spans.SelectMany(Pieces).ToList();
        Wrap(pieces, width);
        Height = _lines.Sum(l => l.Height);
    }

    public IReadOnlyList<float> LineHeights
    {
        get
        {
            // A fresh list is built on each call, so callers cannot reach the stored lines.
            var h = new List<float>();
            h.AddRange(_lines.Select(l => l.Height));
            return h.AsReadOnly();
        }
    }

    /// <summary>
    /// With a width this large, every width check passes and lines end only at newlines, so
    /// NaturalWidth is the widest unwrapped paragraph.
    /// </summary>
    public static float Natural(
        IEnumerable<Span> spans) =>
        new TextLines(spans, 8.507059E+37f).NaturalWidth;

    private static IEnumerable<Piece> Pieces(Span span)
    {
        // Bold replaces the weight in a copy of the style. Upper uses the current culture, so
        // casing can vary with it.
        TextStyle style = span.Bold ? span.Style with { Weight = Weight.SemiBold } : span.Style;
        string text = style.Upper
            ? span.Text.ToUpper(System.Globalization.CultureInfo.CurrentCulture)
            : span.Text;

        // Newlines become spaces and runs of plain spaces shrink to one. The width adds PadX on
        // both sides: runs of 30 with PadX 3 give 36.
        if (span.Pill is not null || span.NoWrap)
        {
            // A badge never wraps: collapse the text into one unbreakable
            // piece so it stays whole on one line.
            List<Run> atomic = Runs(
                Collapse(text.Replace('\n', ' ')), style);
            float atomicWidth = atomic.Sum(r => r.Width)
                     + (span.Pill is null ? 0f : 2f * span.Pill.PadX);
            yield return new Piece(atomic, style, atomicWidth, false, false,
                                   span.Pill, span.Link);
            yield break;
        }

        // Non-whitespace characters gather into a word until whitespace ends it. A newline yields
        // a break piece with no runs and zero width, a carriage return is dropped so "\r\n" gives
        // one break, and any other whitespace yields a blank measured as a space.
        StringBuilder token = new();
        foreach (char ch in text)
        {
            if (ch is ' ' or '\t' or '\r' or '\n' or '\v' or '\f')
            {
                if (token.Length > 0)
                {
                    yield return Word(token.ToString(), style, span.Link);
                    token.Clear();
                }
                if (ch == '\n')
                    yield return new Piece([], style, 0, false, true, null, null);
                else if (ch != '\r')
                    yield return Blank(style);
            }
            else token.Append(ch);
        }
        // This flushes a word left at the end of the text.
        if (token.Length > 0)
            yield return Word(token.ToString(), style, span.Link);
    }

    private static string Collapse(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        // A space is kept only when the last kept character is not a space, so "a   b" becomes "a
        // b"; a leading space stays because the builder is empty.
        foreach (char c in text)
            if (c != ' ' || sb.Length == 0 || sb[sb.Length - 1] != ' ') sb.Append(c);
        return sb.ToString();
    }

    private static Piece Word(string text, TextStyle style, string? link)
    {
        List<Run> runs = Runs(text, style);
        return new Piece(runs, style, runs.Sum(r => r.Width),
                         false, false, null, link);
    }

    private static Piece Blank(TextStyle style)
    {
        // Blanks carry no link, so a link annotation covers only the words and not the gaps
        // between them.
        List<Run> runs = Runs(" ", style);
        return new Piece(runs, style, runs.Sum(r => r.Width),
                         true, false, null, null);
    }

    /// <summary>
    /// Splits text at font-face boundaries.
    /// </summary>
    private static List<Run> Runs(string text, TextStyle style)
    {
        List<Run> runs = new();
        Faces face = Faces.Plex;

        StringBuilder current = new();
        SKTypeface? previous = null;

        // The loop walks by code point and asks the face set for a typeface per code point and
        // weight. A run closes whenever the typeface differs from the last one. Empty text returns
        // an empty list.
        for (int index = 0; index < text.Length;)
        {
            int codepoint = char.ConvertToUtf32(text, index);

            SKTypeface typeface = face.FaceFor(
                codepoint, style.Weight);

            if (previous is not null && typeface != previous)
            {
                runs.Add(Measure(current.ToString(), previous, style));
                current.Clear();
            }

            previous = typeface;
            current.Append(char.ConvertFromUtf32(codepoint));
            // A surrogate pair advances by two, so it is never cut apart.
            index += char.IsSurrogatePair(text, index) ? 2 : 1;
        }

        if (previous != null && current.Length > 0)
            runs.Add(Measure(current.ToString(), previous, style));

        return runs;
    }

    private static Run Measure(
        string word, SkiaSharp.SKTypeface face, TextStyle style)
    {
        using SkiaSharp.SKFont selected = Faces.Font(face, style);
        // Tracking is added once per text element, so "abc" with tracking 0.5 gains 1.5. DrawRun
        // advances the same way.
        float lettered = selected.MeasureText(word)
            + (style.Tracking
                * new System.Globalization.StringInfo(word)
                    .LengthInTextElements);
        return new(word, face, style, lettered);
    }

    private void Wrap(List<Piece> pieces, float width)
    {
        List<Piece> line = new();
        // `used` is the running width of the open line. The 0.01 slack below absorbs float
        // rounding.
        float used = 0f;

        foreach (Piece piece in pieces)
        {
            if (piece.Break)
            {
                // A newline on an empty line still records a line with the break piece's height,
                // so blank lines keep their space.
                if (line.Count == 0)
                    _lines.Add(new Line([], 0f, piece.Height, 0f));
                else
                    FinishLine(forced: true);
            }
            else if (piece.Space)
            {
                // A space never opens a line, nor follows another space.
                if (line.Count == 0 || line[^1].Space) continue;
                line.Add(piece);
                used += piece.Width;
            }
            else if (used + piece.Width <= width + 0.01f
                || line.Count == 0
                    && piece.Width <= width + 0.01f)
            {
                // Reached when the piece fits the space left, or when the line is empty and the
                // piece fits the whole width.
                line.Add(piece);
                used += piece.Width;
            }
            else
            {
                if (line.Count > 0)
                {
                    // The piece overflows, so the open line is closed first; a piece that fits a
                    // whole line then opens the next one.
                    FinishLine(forced: false);
                    // A word that fits a fresh line starts it intact
                    // rather than being snapped apart mid-word.
                    if (piece.Width <= width + 0.01f)
                    {
                        line.Add(piece);
                        used = piece.Width;
                        continue;
                    }
                }

                // Pill badges are atomic: never break a badge's text
                // across lines, regardless of break setting.

                if (piece.Pill is not null
                    || piece.Runs.Count == 0
                    || (_breakWords == false))
                {
                    // A piece that cannot be split goes alone on its own line and overflows the
                    // width. The line is always empty here because any open line was just closed.
                    line.Add(piece);
                    used = piece.Width;
                    FinishLine(forced: false);
                    continue;
                }

                // Each segment is closed onto a new line when it would overflow. For a width of 50
                // and a word measuring 120, segments near 50, 50 and 20 result, and the last stays
                // open so following words can join it.
                foreach (Piece seg in Split(piece, width))
                {
                    if (used + seg.Width > width + 0.01f
                        && line.Count > 0)
                    {
                        FinishLine(forced: false);
                    }

                    line.Add(seg);
                    used += seg.Width;
                }
            }
        }

        // The closing flush is not forced, so no trailing empty line is added.
        FinishLine(forced: false);

        void FinishLine(bool forced)
        {
            // Never end a line on a space, and keep forced breaks exact.
            while (line.Count > 0 && line[^1].Space)
            {
                // Subtracting the removed widths keeps Line.Width free of trailing blanks, which
                // right and centre alignment depend on.
                used -= line[^1].Width;
                line.RemoveAt(line.Count - 1);
            }
            if (line.Count == 0 && !forced) return;

            // The line height is the tallest piece's size times its line height.
            float height = line.Count == 0
                ? 0f
                : line.Max(p => p.Height);

            // Center each run within the line leading.
            float baseline = line.Count == 0
                ? 0f
                : line.Max(p =>
                {
                    using SKFont font = Faces.Font(
                        p.Runs.FirstOrDefault()?.Face
                            ?? Faces.Plex.Face(p.Style.Weight),
                        p.Style);
                    SKFontMetrics m = font.Metrics;
                    return (p.Height - (m.Descent - m.Ascent)) / 2f - m.Ascent;
                });

            // The open list is copied because it is cleared and reused for the next line.
            _lines.Add(new Line([.. line], used, height, baseline));
            line.Clear();
            used = 0f;
        }
    }

    private static IEnumerable<Piece> Split(
        Piece piece, float width)
    {
        // Cut the word into the longest pieces that fit the width.
        string text = string.Concat(piece.Runs.Select(r => r.Text));
        // The runs are rejoined and re-measured through Runs for each candidate, so face changes
        // inside a segment are kept. The end grows one code point at a time while the longer
        // candidate still fits.
        int start = 0;
        while (start < text.Length)
        {
            // Every segment takes at least one character, even one wider than the width, so the
            // loop always advances and ends. A surrogate pair counts as one character and is never split.
            int end = start + (char.IsSurrogatePair(text, start) ? 2 : 1);
            while (end < text.Length
                && Runs(
                    text[start..(end + (char.IsSurrogatePair(text, end) ? 2 : 1))], piece.Style)
                    .Sum(r => r.Width) <= width)
            {
                end += char.IsSurrogatePair(text, end) ? 2 : 1;
            }
            List<Run> runs = Runs(text[start..end], piece.Style);
            yield return new Piece(runs, piece.Style, runs.Sum(r => r.Width),
                                   false, false, null, piece.Link);
            start = end;
        }
    }

    public void Draw(SKCanvas canvas, float left, float top,
                     int first = 0, int last = int.MaxValue)
    {
        // Lines from first up to but not including last are drawn, starting at top whatever first
        // is, so a slice can be drawn on its own page.
        float y = top;
        for (int index = first;
             index < Math.Min(last, _lines.Count);
             index++)
        {
            Line line = _lines[index];
            // Lines align within the construction width: with width 100 and a line of 60, right
            // adds 40 and centre adds 20.
            float x = _align switch
            {
                Align.Right => left + _width - line.Width,
                Align.Center => left + (_width - line.Width) / 2f,
                _ => left
            };

            foreach (Piece piece in line.Pieces)
            {
                // The piece's start is kept for the pill outline and the link rectangle.
                float pieceStart = x;

                // Pills are drawn within their pieces.

                if (piece.Pill is not null)
                    x += piece.Pill.PadX;

                foreach (Run run in piece.Runs)
                {
                    DrawRun(canvas, run, x, y + line.Baseline);
                    x += run.Width;
                }

                if (piece.Pill is not null)
                {
                    x += piece.Pill.PadX;

                    // The outline is drawn over the text.
                    float pillHeight = piece.Style.Size * 1.25f + 2f * piece.Pill.PadY;
                    float pillTop = y + line.Baseline - piece.Style.Size * 0.95f - piece.Pill.PadY;

                    using var stroke = new SkiaSharp.SKPaint
                    {
                        Color = piece.Pill.Border,
                        IsStroke = true,
                        StrokeWidth = 0.4f,     // hairline
                        IsAntialias = true
                    };
                    // The dash pattern is 1.6 drawn, then 1.2 skipped.
                    if (piece.Pill.Dashed) 
                        stroke.PathEffect = SkiaSharp.SKPathEffect.CreateDash(
                            [1.6f, 1.2f], 0f);

                    canvas.DrawRoundRect(
                        new SkiaSharp.SKRect(pieceStart, pillTop,
                                             x, pillTop + pillHeight),
                        piece.Pill.Radius, piece.Pill.Radius,
                        stroke);
                }

                // The link area spans the piece, including pill padding, over the full line
                // height.
                if (piece.Link is { } url)
                    canvas.DrawUrlAnnotation(
                        new SkiaSharp.SKRect(
                            pieceStart, y, x, y + line.Height), url);
            }
            y += line.Height;
        }
    }

    private static void DrawRun(
        SKCanvas canvas, Run run, float x, float baseline)
    {
        using SKFont font = Faces.Font(run.Face, run.Style);
        using var paint = new SkiaSharp.SKPaint
        {
            Color = run.Style.Color,
            IsAntialias = true
        };
        // Without tracking the run draws in one call; otherwise each grapheme advances by its
        // measured width plus tracking, matching Measure.
        if (run.Style.Tracking == 0f)
        {
            canvas.DrawText(run.Text, x, baseline,
                            SkiaSharp.SKTextAlign.Left, font, paint);
            return;
        }
        // Tracking widens per grapheme, so draw cluster by cluster.
        var enumerator = System.Globalization.StringInfo
            .GetTextElementEnumerator(run.Text);
        while (enumerator.MoveNext())
        {
            string element = enumerator.GetTextElement();
            canvas.DrawText(element, x, baseline,
                            SkiaSharp.SKTextAlign.Left, font, paint);
            x += font.MeasureText(element) + run.Style.Tracking;
        }
    }

    /// <summary>
    /// Text in a single face with its measured width.
    /// </summary>
    private sealed record Run(string Text, SkiaSharp.SKTypeface Face,
                      TextStyle Style, float Width);

    /// <summary>
    /// Space marks a blank and Break marks a newline. Height depends only on the style, so a break
    /// piece with no runs still has height.
    /// </summary>
    private sealed record Piece(IReadOnlyList<Run> Runs, TextStyle Style,
                        float Width, bool Space, bool Break,
                        Pill? Pill, string? Link)
    {
        // The font size times its line height.
        public float Height => Style.Size * Style.LineHeight;
    }

    /// <summary>
    /// Width excludes trailing blanks; Baseline is an offset from the line's top.
    /// </summary>
    private sealed record Line(IReadOnlyList<Piece> Pieces, float Width,
                       float Height, float Baseline);
}
