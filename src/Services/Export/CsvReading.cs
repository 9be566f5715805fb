using System.Text;

namespace Valdazo.Services.Export;

/// <summary>
/// Reads CSV text into rows of fields, honoring the quoting rules CsvWriting.Escape
/// produces (embedded commas, quotes and newlines wrapped in double quotes, with a
/// doubled double quote standing in for a literal one).
/// </summary>
internal static class CsvReading
{
    public static IReadOnlyList<string[]> Parse(string text)
    {
        var rows = new List<string[]>();

        if (string.IsNullOrEmpty(text))
            return rows;

        // A leading UTF-8 byte order mark is dropped so it does not end up inside the first field.
        if (text[0] == '\uFEFF')
            text = text[1..];

        var fields = new List<string>();
        var field = new StringBuilder();

        void EndField()
        {
            fields.Add(field.ToString());
            field.Clear();
        }

        void EndRow()
        {
            EndField();

            // A row holding a single empty field is a blank line; skip it rather than
            // handing the caller an empty record to filter out.
            if (fields.Count > 1 || fields[0].Length > 0)
                rows.Add(fields.ToArray());

            fields.Clear();
        }

        var inQuotes = false;
        var i = 0;

        while (i < text.Length)
        {
            var ch = text[i];

            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote stands for one literal quote; a single quote
                    // closes the field.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i += 2;
                    }
                    else
                    {
                        inQuotes = false;
                        i++;
                    }
                }
                else if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    // Inside quotes, CRLF becomes just LF, so embedded line breaks always read
                    // back as '\n'.
                    i++;
                }
                else
                {
                    field.Append(ch);
                    i++;
                }

                continue;
            }

            switch (ch)
            {
                // A quote met outside quotes starts quoting even in mid-field, so ab"c,d" reads as
                // the single field abc,d.
                case '"':
                    inQuotes = true;
                    i++;
                    break;

                case ',':
                    EndField();
                    i++;
                    break;

                // A lone CR outside quotes is dropped; only LF ends a row.
                case '\r':
                    i++;
                    break;

                case '\n':
                    EndRow();
                    i++;
                    break;

                default:
                    field.Append(ch);
                    i++;
                    break;
            }
        }

        // Flushes a last row that has no trailing newline; text ending in a newline adds nothing
        // here.
        if (field.Length > 0 || fields.Count > 0)
            EndRow();

        return rows;
    }
}
