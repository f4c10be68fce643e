/*
 * Turns a parsed .one page into a WPF FlowDocument by walking its object tree from the root. Walk
 * dispatches on each object's jcid: rich text becomes a paragraph, a table becomes a WPF table
 * whose cells are walked again, and any other object is treated as a container whose children are
 * visited, with outline elements adding one indent level. Font family and size come from the
 * current app settings, and a page with no root object or no visible text still yields a document
 * with at least one block.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Notizi.Services.OneStore;

/// <summary>Renders the text stored in a parsed .one page as a WPF FlowDocument.</summary>
public static class OneStoreRenderer
{
    public static FlowDocument Render(StorePage page)
    {
        var document = new FlowDocument
        {
            FontFamily = new FontFamily(AppSettings.Current.EditorFontFamily),
            FontSize = AppSettings.Current.EditorFontSize,
            PagePadding = new Thickness(0)
        };

        // A root id that is missing from the object map leaves nothing to walk, so a single
        // placeholder paragraph is returned.
        if (!page.Objects.TryGetValue(page.Root, out var root))
        {
            document.Blocks.Add(new Paragraph(new Run("(Seite ohne Inhalt)")));
            return document;
        }

        Walk(page, root, document.Blocks, 0, new HashSet<ObjectId>());
        // Adds an empty paragraph when the walk produced nothing, so the returned document never
        // has zero blocks.
        if (document.Blocks.Count == 0)
            document.Blocks.Add(new Paragraph());
        return document;
    }

    static void Walk(StorePage page, StoreObject node, BlockCollection target, int depth,
        HashSet<ObjectId> visited)
    {
        // Stops descending past depth 60, which bounds recursion through deeply nested containers.
        if (depth > 60) return;
        switch (node.Jcid)
        {
            case Jcid.RichText:
            {
                var text = node.Properties.Text;
                // Missing or whitespace-only text produces no paragraph at all.
                if (!string.IsNullOrWhiteSpace(text))
                    target.Add(BuildParagraph(node, text, depth));
                break;
            }
            case Jcid.Table:
                RenderTable(page, node, target, visited);
                break;
            default:
                // Containers: their visible content lies among the children.
                foreach (var child in OneStoreDocument.Children(page, node))
                    Walk(page, child, target, NextDepth(node, depth), visited);
                break;
        }
    }

    // An outline element indents its content by one more level.
    static int NextDepth(StoreObject node, int depth) =>
        node.Jcid == Jcid.OutlineElement ? depth + 1 : depth;

    static Paragraph BuildParagraph(StoreObject node, string text, int depth)
    {
        // Indents 14 units per level, capped at 8 levels, e.g. depth 3 gives a left margin of 42,
        // and depth 12 stays at 112.
        var paragraph = new Paragraph { Margin = new Thickness(Math.Min(depth, 8) * 14, 0, 0, 4) };
        var properties = node.Properties;
        if (properties.Flag(Prid.Bold)) paragraph.FontWeight = FontWeights.Bold;
        if (properties.Flag(Prid.Italic)) paragraph.FontStyle = FontStyles.Italic;
        var decorations = new TextDecorationCollection();
        // Underline and strikethrough are merged into one collection, so text flagged with both
        // shows both lines.
        if (properties.Flag(Prid.Underline))
            foreach (var d in TextDecorations.Underline) decorations.Add(d);
        if (properties.Flag(Prid.Strikethrough))
            foreach (var d in TextDecorations.Strikethrough) decorations.Add(d);
        if (decorations.Count > 0) paragraph.TextDecorations = decorations;

        var first = true;
        // Normalises CRLF to LF, then splits and puts a LineBreak between the pieces, e.g. "a\nb"
        // gives Run a, LineBreak, Run b.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (!first) paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(line));
            first = false;
        }
        return paragraph;
    }

    static void RenderTable(StorePage page, StoreObject node, BlockCollection target,
        HashSet<ObjectId> visited)
    {
        var rows = new List<StoreObject>();
        foreach (var child in OneStoreDocument.Children(page, node))
            if (child.Jcid == Jcid.TableRow) rows.Add(child);
        if (rows.Count == 0) return;

        // The widest row sets the column count; rows with fewer cells get no filler cells.
        var columnCount = 0;
        foreach (var row in rows)
        {
            var cells = 0;
            foreach (var child in OneStoreDocument.Children(page, row))
                if (child.Jcid == Jcid.TableCell) cells++;
            columnCount = Math.Max(columnCount, cells);
        }
        // If no row has any TableCell child, the count stays 0 and the table is skipped entirely.
        if (columnCount == 0) return;

        var table = new Table { Margin = new Thickness(0, 4, 0, 8), CellSpacing = 0 };
        for (var i = 0; i < columnCount; i++) table.Columns.Add(new TableColumn());
        var border = new SolidColorBrush(Color.FromArgb(0x55, 0x80, 0x80, 0x80));
        var group = new TableRowGroup();
        foreach (var row in rows)
        {
            var tableRow = new TableRow();
            foreach (var child in OneStoreDocument.Children(page, row))
            {
                if (child.Jcid != Jcid.TableCell) continue;
                var cell = new TableCell
                {
                    Padding = new Thickness(6, 4, 6, 4),
                    BorderBrush = border,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                };
                // Each cell is walked from depth 0, so its indentation starts fresh; an empty cell
                // gets a blank paragraph.
                Walk(page, child, cell.Blocks, 0, visited);
                if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                tableRow.Cells.Add(cell);
            }
            // Rows that yielded no cells are dropped rather than added as empty rows.
            if (tableRow.Cells.Count > 0) group.Rows.Add(tableRow);
        }
        table.RowGroups.Add(group);
        target.Add(table);
    }
}
