using System.Text;

namespace Trail.Engine.Text;

/// <summary>A value that opens a quote and never shuts it, the whole document refused rather than read half open.</summary>
public sealed class CsvException() : FormatException("A quoted value is never closed.");

/// <summary>
/// CSV reading: a value holds a comma, a quote or a new line by being wrapped in quotes.
/// </summary>
public static class Csv
{
    /// <summary>
    /// The rows of a CSV document, every value a string. A quote opens a quoted value, its quotes doubled to keep a
    /// quote inside it, so a comma, a new line and a return all survive in it. Field lengths vary and a row with fewer
    /// fields is not padded out; padding is the caller's business, not the reader's. A blank row is skipped, and a value
    /// held without quotes is taken verbatim, no field trimmed: every trim is the caller's choice, not a rule of the
    /// format. A quote left open at the end is refused as <see cref="CsvException"/>.
    /// </summary>
    public static List<List<string>> Rows(string text)
    {
        List<List<string>> rows = [];
        var fields = new List<string>();
        var value = new StringBuilder();
        var quoted = false;
        // Whether the current row has begun, so a row of "" or a lone comma is kept while a truly
        // blank line is skipped.
        var held = false;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];

            if (quoted)
            {
                if (ch != '"')
                {
                    _ = value.Append(ch);
                }
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    _ = value.Append('"');
                    i++;
                }
                else
                {
                    // Closing the quote does not end the field: any text after it until the next
                    // comma is appended to the same value.
                    quoted = false;
                }
            }
            else
            {
                switch (ch)
                {
                    case '"':
                        // A quote opens a quoted value anywhere in a field, not only at its start,
                        // so `a"b,c"` reads as one value `ab,c`.
                        quoted = true;
                        held = true;
                        break;
                    case ',':
                        // Commas only end a field outside quotes; inside they were appended above.
                        fields.Add(value.ToString());
                        _ = value.Clear();
                        held = true;
                        break;
                    case '\n' or '\r':
                        // A "\r\n" pair counts as a single row break, so Windows line endings do
                        // not produce blank rows in between.
                        if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        {
                            i++;
                        }

                        if (held || value.Length > 0)
                        {
                            fields.Add(value.ToString());
                            rows.Add(fields);
                        }

                        fields = [];
                        _ = value.Clear();
                        held = false;
                        break;
                    default:
                        _ = value.Append(ch);
                        held = true;
                        break;
                }
            }
        }

        // Checked only after the whole text is read, so an unclosed quote rejects the document
        // instead of returning partial rows.
        if (quoted)
        {
            throw new CsvException();
        }

        // The last row need not end in a new line; a trailing break leaves nothing held and adds
        // no empty row.
        if (held || value.Length > 0)
        {
            fields.Add(value.ToString());
            rows.Add(fields);
        }

        return rows;
    }
}
