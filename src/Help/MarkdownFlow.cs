/*
 * Converts a small Markdown subset into a WPF FlowDocument. The subset covers #, ## and ###
 * headings, pipe tables, "- " and numbered lists with nested levels, plain paragraphs and **bold**
 * text. Render walks the lines once. It buffers plain text until a blank line or another block
 * ends it, and tracks the list receiving items and the list it nested out of. Each "## " heading
 * is also returned as a Section holding its Paragraph, so a caller can locate that block.
 * BuildTable lays out tables and AddInlines splits text into bold and plain runs.
 */
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorbeDor.Help;

public static class MarkdownFlow
{
    /// <summary>
    /// Anchor is the heading Paragraph added to the document, not a copy.
    /// </summary>
    public sealed record Section(string Title, Block Anchor);

    public static (FlowDocument Document, List<Section> Sections) Render(string markdown, Brush text, Brush subtle, Brush lineBrush)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Foreground = text,
            Background = Brushes.Transparent,
            PagePadding = new Thickness(24, 12, 32, 32),
            LineHeight = 22
        };
        var sections = new List<Section>();
        // Dropping carriage returns lets CRLF and LF text both split on '\n'.
        var lines = markdown.Replace("\r", "").Split('\n');
        var paragraph = new StringBuilder();
        // currentList is the list that receives items, currentIndent is the leading whitespace of
        // its items, and outerList is the list it nested out of, or null when not nested.
        List? currentList = null;
        var currentIndent = 0;
        List? outerList = null;
        // The buffered lines each end with a space from the plain-text branch; Trim removes the
        // last one.
        void FlushParagraph()
        {
            if (paragraph.Length == 0)
            {
                return;
            }
            var paragraphModel = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
            AddInlines(paragraphModel.Inlines, paragraph.ToString().Trim());
            doc.Blocks.Add(paragraphModel);
            paragraph.Clear();
        }
        void EndList()
        {
            currentList = null;
            outerList = null;
        }
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            // raw keeps leading whitespace so indent can be measured. A tab counts as one
            // character, like a space.
            var raw = lines[lineIndex].TrimEnd();
            var line = raw.TrimStart();
            var indent = raw.Length - line.Length;
            if (line.Length == 0)
            {
                FlushParagraph();
                EndList();
                continue;
            }
            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                FlushParagraph();
                EndList();
                var heading = new Paragraph { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) };
                AddInlines(heading.Inlines, line[4..]);
                doc.Blocks.Add(heading);
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                FlushParagraph();
                EndList();
                var heading = new Paragraph { FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 22, 0, 8) };
                AddInlines(heading.Inlines, line[3..]);
                doc.Blocks.Add(heading);
                // Only second-level headings become sections. The title is unescaped but keeps any
                // "**" markers.
                sections.Add(new Section(Unescape(line[3..]), heading));
            }
            else if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                FlushParagraph();
                EndList();
                var heading = new Paragraph { FontSize = 28, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
                AddInlines(heading.Inlines, line[2..]);
                doc.Blocks.Add(heading);
            }
            else if (line.StartsWith('|'))
            {
                FlushParagraph();
                EndList();
                var rows = new List<string[]>();
                // Consumes every consecutive line starting with '|'. The decrement afterwards
                // undoes the last increment, because the for loop increments again.
                while (lineIndex < lines.Length && lines[lineIndex].TrimStart().StartsWith('|'))
                {
                    var cells = lines[lineIndex].Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                    // Drops the separator row such as "|---|:--:|", where every cell is non-empty
                    // and made only of '-' and ':'.
                    if (!cells.All(c => c.Length > 0 && c.All(ch => ch is '-' or ':')))
                    {
                        rows.Add(cells);
                    }
                    lineIndex++;
                }
                lineIndex--;
                doc.Blocks.Add(BuildTable(rows, lineBrush, subtle));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) || line.IndexOf(". ", StringComparison.Ordinal) is var dot and > 0 and < 4 && line[..dot].All(char.IsDigit))
            {
                var ordered = !line.StartsWith("- ", StringComparison.Ordinal);
                FlushParagraph();
                var itemText = ordered ? line[(line.IndexOf(". ", StringComparison.Ordinal) + 2)..] : line[2..];
                var style = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc;
                // A deeper indent nests a new list inside the last item of the current list.
                // outerList is set only on the first nesting (??=), so after deeper levels an
                // outdent returns straight to that outermost list.
                if (currentList != null && indent > currentIndent)
                {
                    var parentItem = currentList.ListItems.LastListItem;
                    if (parentItem != null)
                    {
                        outerList ??= currentList;
                        var nested = new List { MarkerStyle = style, Margin = new Thickness(0, 2, 0, 2), Padding = new Thickness(22, 0, 0, 0) };
                        parentItem.Blocks.Add(nested);
                        currentList = nested;
                        currentIndent = indent;
                    }
                }
                else if (currentList != null && indent < currentIndent && outerList != null)
                {
                    currentList = outerList;
                    outerList = null;
                    currentIndent = indent;
                }
                else if (currentList == null || currentList.MarkerStyle != style && indent <= currentIndent)
                {
                    currentList = new List { MarkerStyle = style, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(22, 0, 0, 0) };
                    doc.Blocks.Add(currentList);
                    currentIndent = indent;
                    outerList = null;
                }
                var item = new ListItem();
                var listParagraph = new Paragraph { Margin = new Thickness(0, 0, 0, 3) };
                AddInlines(listParagraph.Inlines, itemText);
                item.Blocks.Add(listParagraph);
                currentList!.ListItems.Add(item);
            }
            else if (currentList != null && indent > 0 && currentList.ListItems.LastListItem?.Blocks.LastBlock is Paragraph itemParagraph)
            {
                itemParagraph.Inlines.Add(new Run(" "));
                AddInlines(itemParagraph.Inlines, line);
            }
            else
            {
                // A plain line ends any list and joins the paragraph buffer.
                EndList();
                paragraph.Append(line).Append(' ');
            }
        }
        // Only the paragraph buffer needs flushing at the end, because list items are added to the
        // document as they are read.
        FlushParagraph();
        return (doc, sections);
    }

    private static Table BuildTable(List<string[]> rows, Brush lines, Brush subtle)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 4, 0, 14),
            BorderBrush = lines,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // The widest row sets the column count; shorter rows get empty cells below.
        var columnCount = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
        for (var index = 0; index < columnCount; index++)
        {
            // The last column gets twice the star width of the others.
            table.Columns.Add(new TableColumn { Width = index == columnCount - 1 ? new GridLength(2, GridUnitType.Star) : new GridLength(1, GridUnitType.Star) });
        }
        var group = new TableRowGroup();
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = new TableRow();
            for (var column = 0; column < columnCount; column++)
            {
                var paragraph = new Paragraph { Margin = new Thickness(0) };
                AddInlines(paragraph.Inlines, column < rows[rowIndex].Length ? rows[rowIndex][column] : string.Empty);
                var cell = new TableCell(paragraph)
                {
                    Padding = new Thickness(8, 5, 8, 5),
                    BorderBrush = lines,
                    BorderThickness = new Thickness(0, rowIndex == 0 ? 0 : 1, 0, 0)
                };
                // The first row is styled as a header whatever it contains.
                if (rowIndex == 0)
                {
                    cell.FontWeight = FontWeights.SemiBold;
                    cell.Foreground = subtle;
                }
                row.Cells.Add(cell);
            }
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        return table;
    }

    private static void AddInlines(InlineCollection inlines, string text)
    {
        // Splitting on "**" puts bold text at odd indexes. For example, "a **b** c" gives ["a ",
        // "b", " c"], so "b" is bold. An unmatched "**" makes the rest of the text bold. Empty
        // parts are skipped, so "****" emits nothing.
        var parts = text.Split("**");
        for (var index = 0; index < parts.Length; index++)
        {
            if (parts[index].Length == 0)
            {
                continue;
            }
            var run = new Run(Unescape(parts[index]));
            inlines.Add(index % 2 == 1 ? new Bold(run) : run);
        }
    }

    /// <summary>
    /// Only a doubled backslash is collapsed to one; other backslash sequences stay as written.
    /// </summary>
    private static string Unescape(string text) => text.Replace("\\\\", "\\");
}
