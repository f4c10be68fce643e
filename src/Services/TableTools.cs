using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Notizi.Services;

/// <summary>
/// Tabellen im Rich-Text-Notizeneditor auf Basis von <c>System.Windows.Documents.Table</c>:
/// Erzeugen, Zeilen und Spalten einfügen oder entfernen, Spaltenbreiten setzen und messen.
/// </summary>
public static class TableTools
{
    private static readonly Brush BorderBrush =
        new SolidColorBrush(Color.FromArgb(0x55, 0x80, 0x80, 0x80));
    private static readonly Thickness CellPadding = new(6, 4, 6, 4);
    private static readonly Thickness CellBorder = new(0, 0, 1, 1);

    /// <summary>
    /// Adresse einer Zelle: Tabelle sowie Zeilen- und Spaltenindex.
    /// A <c>record</c> for structural equality – Equals/GetHashCode then cover
    /// every member automatically, so nothing needs hand-maintaining.
    /// </summary>
    public sealed record Position(
        Table Table, TableRowGroup Group, TableRow Row, TableCell Cell,
        int RowIndex, int CellIndex);

    /// <summary>
    /// Ermittelt, in welcher Tabelle die TextPointer-Position steht – sonst null.
    /// Geht vom übergebenen <see cref="TextPointer"/> die Elternkette hinauf bis zur
    /// ersten <see cref="TableCell"/>.
    /// </summary>
    public static Position? Locate(TextPointer pointer)
    {
        // Walks up only through FrameworkContentElement parents. The first cell found is the
        // innermost one, so nested tables yield the inner table.
        if (pointer is null) return null;

        DependencyObject current = pointer.Parent;
        TableCell enclosingCell = null;
        while (current is not null)
        {
            if (current is TableCell cell)
            {
                enclosingCell = cell;
                break;
            }
            current = current is FrameworkContentElement framework
                ? framework.Parent
                : null;
        }

        // A position exists only for a full cell, row, group and table chain. Otherwise the result
        // is null.
        var row = enclosingCell?.Parent as TableRow;
        if (row is null) return null;

        var group = row.Parent as TableRowGroup;
        if (group is null) return null;

        var table = group.Parent as Table;
        if (table is null) return null;

        // Indices are taken at this moment. After rows or columns are inserted or removed, call
        // Locate again.
        return new Position(table, group, row, enclosingCell,
            group.Rows.IndexOf(row), row.Cells.IndexOf(enclosingCell));
    }

    /// <summary>Erzeugt eine sichtbare, vollständig ausgefüllte Tabelle.</summary>
    public static Table Create(int rows, int columns, bool headerRow)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 4, 0, 8),
        };

        for (int c = 0; c < columns; c++)
            table.Columns.Add(new TableColumn());

        var group = new TableRowGroup();
        for (int r = 0; r < rows; r++)
        {
            var row = new TableRow();
            // Only the first row is marked as a header: bold with a tinted background. Its cells
            // are ordinary cells.
            if (headerRow && r == 0)
            {
                row.FontWeight = FontWeights.Bold;
                row.Background = new SolidColorBrush(
                    Color.FromArgb(0x22, 0x80, 0x80, 0x80));
            }

            for (int c = 0; c < columns; c++)
                row.Cells.Add(NewCell());
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Each cell starts with an empty paragraph so the caret can enter it.
    /// </summary>
    static TableCell NewCell() => new(new Paragraph())
    {
        Padding = CellPadding,
        BorderBrush = BorderBrush,
        BorderThickness = CellBorder,
    };

    /// <summary>Fügt eine neue Zeile über/unter der Markierten ein.</summary>
    public static TableRow InsertRow(Position at, bool below)
    {
        var row = new TableRow();
        // The new row gets as many cells as the current row, and at least one.
        int columns = Math.Max(1, at.Row.Cells.Count);
        for (int c = 0; c < columns; c++) row.Cells.Add(NewCell());

        int index = below ? at.RowIndex + 1 : at.RowIndex;
        // The clamp keeps the index valid even if rows were removed after Locate.
        at.Group.Rows.Insert(Math.Clamp(index, 0, at.Group.Rows.Count), row);
        return row;
    }

    /// <summary>
    /// Entfernt die markierte Zeile. Ist die Tabelle danach leer, verschwindet
    /// sie ganz.
    /// </summary>
    public static void DeleteRow(Position at)
    {
        at.Group.Rows.Remove(at.Row);
        // Removing the last row also removes the table.
        if (at.Group.Rows.Count == 0) DeleteTable(at);
    }

    /// <summary>Fügt eine neue Spalte links/rechts der Markierten ein.</summary>
    public static void InsertColumn(Position at, bool right)
    {
        // The index is clamped to the column list. Each row clamps it again, so shorter rows get
        // the new cell at their end.
        int index = Math.Clamp(right ? at.CellIndex + 1 : at.CellIndex, 0, at.Table.Columns.Count);
        at.Table.Columns.Insert(index, new TableColumn());

        foreach (var group in at.Table.RowGroups)
            foreach (var row in group.Rows)
                row.Cells.Insert(Math.Clamp(index, 0, row.Cells.Count), NewCell());
    }

    /// <summary>Entfernt die markierte Spalte – ist nur eine vorhanden, die gesamte Tabelle.</summary>
    public static void DeleteColumn(Position at)
    {
        // With a single column left, the whole table goes.
        if (at.Row.Cells.Count <= 1) { DeleteTable(at); return; }

        int column = at.CellIndex;
        foreach (var group in at.Table.RowGroups)
            foreach (var row in group.Rows)
                if (column < row.Cells.Count) row.Cells.RemoveAt(column);

        if (column < at.Table.Columns.Count) at.Table.Columns.RemoveAt(column);
    }

    /// <summary>Entfernt die gesamte Tabelle aus dem Dokument – nicht nur einzelne Zeile/Spalte.</summary>
    public static void DeleteTable(Position at)
    {
        // The table is removed only from a FlowDocument, TableCell or ListItem parent. Under any
        // other parent it stays.
        if (at.Table.Parent is FlowDocument document) document.Blocks.Remove(at.Table);
        else if (at.Table.Parent is TableCell owner) owner.Blocks.Remove(at.Table);
        else if (at.Table.Parent is ListItem item) item.Blocks.Remove(at.Table);
    }

    /// <summary>Setzt die Spalten auf <c>Auto</c>: sie wachsen mit ihrem Text.</summary>
    public static void AutoWidth(Table table)
    {
        foreach (var column in table.Columns)
            column.Width = GridLength.Auto;
    }

    /// <summary>Verteilt die Spalten zu gleichen Teilen.</summary>
    public static void DistributeEvenly(Table table)
    {
        foreach (var column in table.Columns)
            column.Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Schreibt die von Hand gezogene Spaltenbreite – fixiert auch alle gemessenen, noch nicht
    /// berührten Spalten auf ihre Breite, damit eine Breite unverändert bleibt.
    /// </summary>
    public static void SetColumnWidth(
        Table table, int index, double width, IList<double> measured)
    {
        for (int i = 0; i < table.Columns.Count; i++)
        {
            // Unfixed columns are pinned to their measured width, at least 24, so dragging one
            // column does not redistribute the others. Columns beyond the measured list, such as
            // the last one, keep their width.
            if (!table.Columns[i].Width.IsAbsolute && i < measured.Count)
                table.Columns[i].Width = new GridLength(
                    Math.Max(24, measured[i]));
        }

        // An index out of range changes nothing except the pinning above. The minimum width is 24.
        if (index >= 0 && index < table.Columns.Count)
            table.Columns[index].Width = new GridLength(Math.Max(24, width));
    }

    /// <summary>
    /// Misst die dargestellte Lage und Breite jeder Spalte außer der letzten anhand der Zellen
    /// der ersten <see cref="TableRow"/>: eine Spalte reicht bis zum Text der nächsten Zelle, ohne den
    /// Zellabstand (bei gleichem Innenabstand der Zellen); der rechte Rand der letzten ist nicht messbar.
    /// Solange das Layout noch nicht steht, ist das Ergebnis leer.
    /// </summary>
    public static List<(double Left, double Width)> MeasureColumns(Table table)
    {
        var result = new List<(double, double)>();
        var row = table.RowGroups
            .SelectMany(g => g.Rows).FirstOrDefault();
        // A table without rows gives an empty list.
        if (row is null) return result;

        // Pairs neighbouring cells of the first row, so n cells give n-1 entries.
        for (int i = 0; i + 1 < row.Cells.Count; i++)
        {
            var start = row.Cells[i].ContentStart.GetCharacterRect(LogicalDirection.Forward);
            var end = row.Cells[i + 1].ContentStart.GetCharacterRect(LogicalDirection.Forward);
            if (start.IsEmpty || end.IsEmpty)
                // The layout is not ready yet.
                return new List<(double, double)>();

            double left = start.Left;
            // The width reaches the next cell's text minus the cell spacing, and at least 24.
            // Example: left 10, next text at 150, spacing 0 gives width 140.
            double right = Math.Max(end.Left - table.CellSpacing, left + 24);
            result.Add((left, right - left));
        }
        return result;
    }
}
