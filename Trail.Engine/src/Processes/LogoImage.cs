namespace Trail.Engine.Processes;

/// <summary>An image the process has measured from its header bytes: its format, width and height.</summary>
public sealed record LogoImage(string Format, int Width, int Height);

/// <summary>Logo source limits and reading: at most half a megabyte of file, a wide picture at most four to one, a square one close to square; only PNG and JPEG are read.</summary>
public static class LogoRules
{
    public const int MostBytes = 512 * 1024;
    public const double MostWide = 4.0;

    /// <summary>What's wrong with a picture for a kind's shape: not readable as an image, bigger than the cap, wider than four to one for a wide one, or not close to square for a square one.</summary>
    public static LogoProblem Check(byte[] bytes, LogoShape shape)
    {
        // The image is read before the size is checked, so an unreadable file reports NotAnImage
        // even when it is oversized.
        var image = Read(bytes);

        // PNG dimensions are read as signed ints and can come out negative. Rejecting zero also
        // keeps the ratio below from dividing by zero.
        if (image is null || image.Width <= 0 || image.Height <= 0)
        {
            return LogoProblem.NotAnImage;
        }

        if (bytes.Length > MostBytes)
        {
            return LogoProblem.TooLarge;
        }

        // For example, 800x200 gives 4.0 and passes as wide, while 801x200 fails.
        var ratio = (double)image.Width / image.Height;

        return shape switch
        {
            LogoShape.Wide when ratio > MostWide => LogoProblem.TooWide,
            LogoShape.Square when ratio is < 0.8 or > 1.25 => LogoProblem.NotSquare,
            _ => LogoProblem.None,
        };
    }

    /// <summary>The header bytes only: PNG from its IHDR, JPEG from its markers. Anything else is null.</summary>
    public static LogoImage Read(byte[] b)
    {
        // PNG: signature, then IHDR's width and height.
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' && b[12] == 'I' && b[13] == 'H')
        {
            return new LogoImage("png", BigEndian(b, 16), BigEndian(b, 20));
        }

        // JPEG: walk the markers to the start-of-frame.
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            var at = 2;

            // at + 9 keeps the start-of-frame reads, which go up to at + 8, inside the array.
            while (at + 9 < b.Length)
            {
                if (b[at] != 0xFF)
                {
                    return null;
                }

                var mark = b[at + 1];

                // Fill bytes of 0xFF before a marker are skipped one at a time.
                if (mark == 0xFF)
                {
                    at++;
                    continue;
                }

                var length = (b[at + 2] << 8) | b[at + 3];

                // SOF0..SOF15 are the frames; DHT, JPG and DAC share the range but not the job.
                var frame = mark is >= 0xC0 and <= 0xCF && mark is not 0xC4 and not 0xC8 and not 0xCC;

                if (frame)
                {
                    // The start-of-frame segment stores height before width.
                    return new LogoImage("jpeg", (b[at + 7] << 8) | b[at + 8], (b[at + 5] << 8) | b[at + 6]);
                }

                // A length below 2 would not move past the marker, so the walk stops here rather
                // than looping forever.
                if (length < 2)
                {
                    return null;
                }

                // The step is the two marker bytes plus the segment length, which already counts
                // its own two length bytes.
                at += 2 + length;
            }
        }

        return null;
    }

    private static int BigEndian(byte[] b, int at) =>
        (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
}
