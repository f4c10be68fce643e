/*
 * Reads a .docx package (a zip archive) and turns its WordprocessingML body into one or more WPF
 * FlowDocuments, optionally split into parts at heading paragraphs. The private constructor opens
 * the archive and loads the main document, the optional numbering part and the relationship map,
 * then estimates the body font size; all of this is state shared by heading detection, run sizing,
 * hyperlink lookup and image loading. Convert and CountSections are the entry points, and each
 * creates a converter, uses it and disposes it, which closes the zip. Build groups block elements
 * into sections, and BuildDocument maps each section to paragraphs, lists and tables through the
 * inline helpers. Images are read from the archive while building, so the zip stays open until
 * Build returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;

namespace Notizi.Services;

/// <summary>
/// Instances exist only inside Convert and CountSections, because the constructor is private and
/// both dispose the converter with a using declaration.
/// </summary>
public sealed class DocxConverter : IDisposable
{
    /// <summary>
    /// XML namespaces for WordprocessingML, Office relationships and DrawingML, combined with local
    /// names such as W + "p" to match elements.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

    /// <summary>
    /// Kept open for the converter's whole lifetime because AppendImage opens image entries on
    /// demand during Build.
    /// </summary>
    private readonly ZipArchive _zip;
    private readonly XDocument _document;
    private readonly XDocument? _numbering;
    /// <summary>
    /// Relationship Id to Target from document.xml.rels, used to resolve hyperlink URIs and
    /// embedded image paths; a later duplicate Id overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<string, string> _relationships = new();
    /// <summary>
    /// Body font size in points; the default of 11 is replaced by DetectBodyFontSize, and heading
    /// detection and run scaling compare against it.
    /// </summary>
    private double _bodyFontSize = 11;

    private DocxConverter(string path)
    {
        // If any later step throws, the catch disposes the archive before rethrowing, because the
        // half-built object never reaches a caller who could dispose it.
        _zip = ZipFile.OpenRead(path);
        try
        {
            // Only document.xml is required; numbering.xml and the relationships part may be
            // absent and are then handled as null.
            _document = ReadXml("word/document.xml") ?? throw new InvalidDataException("word/document.xml fehlt – keine gültige .docx-Datei.");
            _numbering = ReadXml("word/numbering.xml");
            var rels = ReadXml("word/_rels/document.xml.rels");
            if (rels is not null)
            {
                foreach (var rel in rels.Root!.Elements())
                {
                    var id = rel.Attribute("Id")?.Value;
                    var target = rel.Attribute("Target")?.Value;
                    if (id is not null && target is not null)
                        _relationships[id] = target;
                }
            }
            // Must run after _document is loaded, because IsHeading and StyleRun read
            // _bodyFontSize.
            DetectBodyFontSize();
        }
        catch
        {
            _zip.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns null when the entry is absent; malformed XML throws from XDocument.Load and reaches
    /// the constructor's catch.
    /// </summary>
    private XDocument? ReadXml(string entryName)
    {
        var entry = _zip.GetEntry(entryName);
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    public void Dispose() => _zip.Dispose();

    public static List<DocxSection> Convert(string path, bool splitByHeadings, string fallbackTitle)
    {
        using var converter = new DocxConverter(path);
        return converter.Build(splitByHeadings, fallbackTitle);
    }

    /// <summary>Counts how many parts a file would split into (at least 1).</summary>
    public static int CountSections(string path)
    {
        try
        {
            // The indexed Where counts the first block plus every later heading paragraph, which
            // matches the grouping in Build. For example, blocks [p, heading, tbl, heading] count
            // as index 0 plus two headings, which gives 3 parts. An empty body counts 0, and
            // Math.Max raises it to 1, matching Build's fallback section; any exception, such as
            // an unreadable zip, also gives 1.
            using var converter = new DocxConverter(path);
            // As in Build, content before the first heading forms its own part.
            var count = converter.BodyBlocks().Where(b => b.Name == W + "p" || b.Name == W + "tbl")
                .Where((b, index) => index == 0 || b.Name == W + "p" && converter.IsHeading(b)).Count();
            return Math.Max(1, count);
        }
        catch { return 1; }
    }

    /// <summary>
    /// Unwraps top-level w:sdt content controls by one level, so their paragraphs and tables count
    /// as body blocks; other children such as w:sectPr are also yielded, and callers filter for p
    /// and tbl.
    /// </summary>
    private IEnumerable<XElement> BodyBlocks()
    {
        var body = _document.Root?.Element(W + "body");
        if (body is null) yield break;
        foreach (var child in body.Elements())
        {
            if (child.Name == W + "sdt")
            {
                var content = child.Element(W + "sdtContent");
                if (content is not null)
                    foreach (var inner in content.Elements()) yield return inner;
            }
            else yield return child;
        }
    }

    private List<DocxSection> Build(bool splitByHeadings, string fallbackTitle)
    {
        var blocks = BodyBlocks().Where(b => b.Name == W + "p" || b.Name == W + "tbl").ToList();
        var sections = new List<DocxSection>();
        var currentBlocks = new List<XElement>();
        var currentTitle = fallbackTitle;

        // Adds the collected blocks as a section under the current title and starts a new list;
        // when nothing has been collected, no empty section is added.
        void Flush()
        {
            if (currentBlocks.Count == 0) return;
            sections.Add(new DocxSection
            {
                Title = currentTitle,
                Document = BuildDocument(currentBlocks)
            });
            currentBlocks = new List<XElement>();
        }

        foreach (var block in blocks)
        {
            // Each heading closes the previous section and opens a new one, and the heading
            // paragraph is kept as that section's first block; with splitByHeadings false,
            // everything lands in one section titled fallbackTitle.
            if (splitByHeadings && block.Name == W + "p" && IsHeading(block))
            {
                Flush();
                currentTitle = TextOf(block).Trim();
                if (currentTitle.Length == 0) currentTitle = fallbackTitle;
            }
            currentBlocks.Add(block);
        }
        Flush();

        // A body without any p or tbl still yields one section containing a single empty
        // paragraph.
        if (sections.Count == 0)
            sections.Add(new DocxSection { Title = fallbackTitle, Document = new FlowDocument(new Paragraph()) });
        return sections;
    }

    /// <summary>
    /// Takes the most frequent w:sz value in the whole document as the body size. The values are
    /// half-points, so "22" becomes 11. Unparsable values map to 0 and are dropped. On a tie,
    /// GroupBy keeps first-occurrence order and OrderByDescending is stable, so the size that
    /// appears first wins.
    /// </summary>
    private void DetectBodyFontSize()
    {
        var sizes = _document.Descendants(W + "sz")
            .Select(e => e.Attribute(W + "val")?.Value)
            .Where(v => v is not null)
            .Select(v => double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var s) ? s / 2.0 : 0.0)
            .Where(s => s > 0)
            .ToList();
        _bodyFontSize = sizes.Count == 0 ? 11 : sizes.GroupBy(s => s).OrderByDescending(g => g.Count()).First().Key;
    }

    /// <summary>
    /// A paragraph is a heading if its style name starts with a known heading prefix or it has an
    /// outline level. Otherwise a heuristic accepts short unnumbered text that does not end in . ,
    /// or ; and that is larger than the body, fully bold, or directly followed by a table.
    /// </summary>
    private bool IsHeading(XElement paragraph)
    {
        var style = paragraph.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val")?.Value;
        if (style is not null && (style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
            || style.StartsWith("berschrift", StringComparison.OrdinalIgnoreCase)
            || style.StartsWith("Überschrift", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (paragraph.Element(W + "pPr")?.Element(W + "outlineLvl") is not null) return true;

        // Heuristic for flattened "Normal"-styled headings: short paragraph, noticeably larger or bold.
        if (paragraph.Element(W + "pPr")?.Element(W + "numPr") is not null) return false;
        var text = TextOf(paragraph).Trim();
        if (text.Length == 0 || text.Length > 70) return false;
        if (text.EndsWith(".") || text.EndsWith(",") || text.EndsWith(";")) return false;

        var size = ParagraphFontSize(paragraph);
        // For allBold, a w:b element on every run is enough, whatever its val attribute says.
        var allBold = paragraph.Descendants(W + "r").Any() &&
            paragraph.Descendants(W + "r").All(r => r.Element(W + "rPr")?.Element(W + "b") is not null);
        var next = paragraph.ElementsAfterSelf().FirstOrDefault();
        var isFollowedByTable = next?.Name == W + "tbl";

        // Example: with a body size of 11, a paragraph whose runs reach sz 26 (13 pt) exceeds 11.5
        // and counts as a heading.
        return size > _bodyFontSize + 0.5 || allBold || isFollowedByTable;
    }

    /// <summary>
    /// Returns the largest run size in the paragraph in points, or the body size when no run sets
    /// one.
    /// </summary>
    private double ParagraphFontSize(XElement paragraph)
    {
        var sizes = paragraph.Descendants(W + "sz")
            .Select(e => e.Attribute(W + "val")?.Value)
            .Where(v => v is not null)
            .Select(v => double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var s) ? s / 2.0 : 0.0)
            .Where(s => s > 0)
            .ToList();
        return sizes.Count > 0 ? sizes.Max() : _bodyFontSize;
    }

    /// <summary>
    /// Joins only w:t text, so tabs and breaks add no characters.
    /// </summary>
    private static string TextOf(XElement element)
        => string.Concat(element.Descendants(W + "t").Select(t => t.Value));

    // MARK: Building the FlowDocument

    private FlowDocument BuildDocument(List<XElement> blocks)
    {
        // Font family and size come from the editor settings rather than the document; run sizes
        // are later scaled relative to them.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily(AppSettings.Current.EditorFontFamily),
            FontSize = AppSettings.Current.EditorFontSize,
            PagePadding = new Thickness(0)
        };

        var index = 0;
        while (index < blocks.Count)
        {
            var block = blocks[index];
            if (block.Name == W + "tbl")
            {
                var table = BuildTable(block);
                if (table is not null) document.Blocks.Add(table);
                index++;
                continue;
            }

            // Consecutive paragraphs with the same numId are gathered into one List. The inner
            // loop always takes at least the current block, and a table or a paragraph with
            // another numId or none ends the run. Example: numIds [5, 5, 7] give two lists.
            var numId = NumberingId(block);
            if (numId is not null)
            {
                var listParagraphs = new List<XElement>();
                while (index < blocks.Count && blocks[index].Name == W + "p" && NumberingId(blocks[index]) == numId)
                {
                    listParagraphs.Add(blocks[index]);
                    index++;
                }
                document.Blocks.Add(BuildList(listParagraphs, numId));
            }
            else
            {
                document.Blocks.Add(BuildParagraph(block));
                index++;
            }
        }

        // Guarantees each section document has at least one block.
        if (document.Blocks.Count == 0) document.Blocks.Add(new Paragraph());
        return document;
    }

    private string? NumberingId(XElement paragraph)
    {
        var numPr = paragraph.Element(W + "pPr")?.Element(W + "numPr");
        if (numPr is null) return null;
        return numPr.Element(W + "numId")?.Attribute(W + "val")?.Value;
    }

    private static int IndentLevel(XElement paragraph)
    {
        var ilvl = paragraph.Element(W + "pPr")?.Element(W + "numPr")?.Element(W + "ilvl")?.Attribute(W + "val")?.Value;
        // Missing or non-numeric levels become 0, and deeper levels are clamped to 4; for example,
        // ilvl "7" gives 4.
        return int.TryParse(ilvl, out var value) ? Math.Min(value, 4) : 0;
    }

    /// <summary>
    /// lists holds the current nesting path, where lists[k] is the List for level k. Going deeper
    /// puts a new List inside the parent's last item, creating an empty item if there is none.
    /// Going shallower pops entries. Example: levels 0, 1, 1, 0 produce item A, nested items B and
    /// C inside A, then item D at the root.
    /// </summary>
    private List? BuildList(List<XElement> paragraphs, string numId)
    {
        // Decided once per numId from level 0 only: ordered lists use decimal markers with
        // lower-latin nesting, and bullet lists use disc with circle nesting.
        var ordered = IsOrderedList(numId);
        var root = new List { MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 2, 0, 6), Padding = new Thickness(20, 0, 0, 0) };
        var lists = new List<List> { root };

        foreach (var paragraph in paragraphs)
        {
            var level = IndentLevel(paragraph);
            while (lists.Count <= level)
            {
                var nested = new List { MarkerStyle = ordered ? TextMarkerStyle.LowerLatin : TextMarkerStyle.Circle, Margin = new Thickness(0), Padding = new Thickness(18, 0, 0, 0) };
                var parent = lists[lists.Count - 1];
                var item = parent.ListItems.LastOrDefault();
                if (item is null)
                {
                    item = new ListItem();
                    parent.ListItems.Add(item);
                }
                item.Blocks.Add(nested);
                lists.Add(nested);
            }
            while (lists.Count > level + 1) lists.RemoveAt(lists.Count - 1);
            lists[lists.Count - 1].ListItems.Add(new ListItem(BuildParagraph(paragraph, insideList: true)));
        }
        return root;
    }

    /// <summary>
    /// Follows numId to w:num, then to its abstractNumId, then to the w:abstractNum with level ilvl
    /// 0, and reads numFmt. Any format other than "bullet" counts as ordered; a missing link or a
    /// missing numbering part gives false.
    /// </summary>
    private bool IsOrderedList(string numId)
    {
        if (_numbering?.Root is null) return false;
        try
        {
            var num = _numbering.Root.Elements(W + "num").FirstOrDefault(n => n.Attribute(W + "numId")?.Value == numId);
            var abstractId = num?.Element(W + "abstractNumId")?.Attribute(W + "val")?.Value;
            var abstractNum = _numbering.Root.Elements(W + "abstractNum").FirstOrDefault(a => a.Attribute(W + "abstractNumId")?.Value == abstractId);
            var format = abstractNum?.Elements(W + "lvl").FirstOrDefault(l => l.Attribute(W + "ilvl")?.Value == "0")
                ?.Element(W + "numFmt")?.Attribute(W + "val")?.Value;
            return format is not null && !format.Equals("bullet", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private Paragraph BuildParagraph(XElement paragraph, bool insideList = false)
    {
        // insideList gives a tighter bottom margin and skips heading styling; table cells also
        // pass true.
        var target = new Paragraph { Margin = new Thickness(0, 0, 0, insideList ? 2 : 5) };
        var properties = paragraph.Element(W + "pPr");
        var align = properties?.Element(W + "jc")?.Attribute(W + "val")?.Value;
        target.TextAlignment = align switch
        {
            "center" => TextAlignment.Center,
            "right" or "end" => TextAlignment.Right,
            "both" => TextAlignment.Justify,
            _ => TextAlignment.Left
        };

        if (!insideList && IsHeading(paragraph))
        {
            target.FontWeight = FontWeights.Bold;
            // Example: with an editor size of 12 and a 16 pt heading, 16 * 1.15 = 18.4; the editor
            // size is the floor.
            target.FontSize = Math.Max(AppSettings.Current.EditorFontSize, ParagraphFontSize(paragraph) * 1.15);
            target.Margin = new Thickness(0, 10, 0, 4);
        }

        AppendContent(target.Inlines, paragraph);
        // Keeps every paragraph from having an empty inline collection.
        if (target.Inlines.Count == 0) target.Inlines.Add(new Run(string.Empty));
        return target;
    }

    /// <summary>
    /// Handles only runs, hyperlinks, smart tags and content controls; other children such as
    /// bookmarks are skipped.
    /// </summary>
    private void AppendContent(InlineCollection target, XElement container)
    {
        foreach (var child in container.Elements())
        {
            if (child.Name == W + "r")
            {
                AppendRun(target, child, inherited: null);
            }
            else if (child.Name == W + "hyperlink")
            {
                var id = child.Attribute(R + "id")?.Value;
                // Only hyperlinks with an r:id found in the relationship map get a target; the
                // rest are rendered as a plain Span.
                string? uri = id is not null && _relationships.TryGetValue(id, out var value) ? value : null;
                var span = new Span();
                foreach (var run in child.Elements(W + "r")) AppendRun(span.Inlines, run, inherited: null);
                // A hyperlink whose runs produce no inlines is dropped.
                if (span.Inlines.Count == 0) continue;
                if (uri is not null && Uri.TryCreate(uri, UriKind.Absolute, out var link))
                {
                    target.Add(new Hyperlink(span) { NavigateUri = link, ToolTip = uri, Foreground = new SolidColorBrush(Color.FromRgb(45, 156, 219)) });
                }
                else
                {
                    target.Add(span);
                }
            }
            else if (child.Name == W + "smartTag" || child.Name == W + "sdt")
            {
                // A smartTag has no sdtContent, so the fallback to the element itself recurses
                // into its children.
                var content = child.Element(W + "sdtContent") ?? child;
                AppendContent(target, content);
            }
        }
    }

    /// <summary>
    /// Run properties apply to text and tabs; breaks, images and symbols are added without them.
    /// Both callers here pass a null inherited brush.
    /// </summary>
    private void AppendRun(InlineCollection target, XElement run, Brush? inherited)
    {
        var properties = run.Element(W + "rPr");
        foreach (var child in run.Elements())
        {
            if (child.Name == W + "t")
            {
                var text = child.Value;
                if (text.Length == 0) continue;
                target.Add(StyleRun(new Run(text), properties, inherited));
            }
            else if (child.Name == W + "br" || child.Name == W + "cr")
            {
                target.Add(new LineBreak());
            }
            else if (child.Name == W + "tab")
            {
                // A tab becomes four spaces, since FlowDocument runs have no tab stops here.
                target.Add(StyleRun(new Run("    "), properties, inherited));
            }
            else if (child.Name == W + "drawing" || child.Name == W + "pict")
            {
                AppendImage(target, child);
            }
            else if (child.Name == W + "sym")
            {
                // Every w:sym becomes a bullet, whatever character it specifies.
                target.Add(new Run("•"));
            }
        }
    }

    /// <summary>
    /// Bold, italic and strike apply unless val is 0, false or off. Underline applies only when a
    /// val other than "none" is present. Color and highlight values that ColorConverter cannot
    /// parse are ignored.
    /// </summary>
    private Run StyleRun(Run run, XElement? properties, Brush? inherited)
    {
        if (inherited is not null) run.Foreground = inherited;
        if (properties is null) return run;

        if (properties.Element(W + "b") is not null && !IsOff(properties.Element(W + "b"))) run.FontWeight = FontWeights.Bold;
        if (properties.Element(W + "i") is not null && !IsOff(properties.Element(W + "i"))) run.FontStyle = FontStyles.Italic;

        var decorations = new TextDecorationCollection();
        var underline = properties.Element(W + "u")?.Attribute(W + "val")?.Value;
        if (underline is not null && underline != "none") foreach (var d in TextDecorations.Underline) decorations.Add(d);
        if (properties.Element(W + "strike") is not null && !IsOff(properties.Element(W + "strike")))
            foreach (var d in TextDecorations.Strikethrough) decorations.Add(d);
        if (decorations.Count > 0) run.TextDecorations = decorations;

        var color = properties.Element(W + "color")?.Attribute(W + "val")?.Value;
        if (color is not null && !color.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // Word stores colors as hex without '#', so "FF0000" becomes "#FF0000".
            try { run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + color.TrimStart('#'))); } catch { }
        }
        var highlight = properties.Element(W + "highlight")?.Attribute(W + "val")?.Value;
        if (highlight is not null && !highlight.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            // Highlight values are color names passed straight to ColorConverter; names it doesn't
            // know throw and are ignored.
            try { run.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(highlight)); } catch { }
        }
        var size = properties.Element(W + "sz")?.Attribute(W + "val")?.Value;
        if (size is not null && double.TryParse(size, NumberStyles.Any, CultureInfo.InvariantCulture, out var points))
        {
            // Sizes within 0.6 pt of the body size keep the document default. Others are scaled by
            // editor size over body size, with a floor of 8. Example: body 11, editor 14 and sz 32
            // give 16 pt, and 16 * 14 / 11 ≈ 20.4.
            var pt = points / 2.0;
            if (Math.Abs(pt - _bodyFontSize) > 0.6)
                run.FontSize = Math.Max(8, pt * (AppSettings.Current.EditorFontSize / _bodyFontSize));
        }
        return run;
    }

    private static bool IsOff(XElement? element)
    {
        var value = element?.Attribute(W + "val")?.Value;
        return value == "0" || value == "false" || value == "off";
    }

    /// <summary>
    /// Finds the image relationship through a:blip r:embed, or else the first r:id attribute
    /// anywhere below the drawing or pict. Targets are relative to word/, so "media/image1.png"
    /// maps to "word/media/image1.png" after a leading '/' and any "../" are removed. An unknown
    /// relationship or a missing entry adds nothing.
    /// </summary>
    private void AppendImage(InlineCollection target, XElement drawing)
    {
        try
        {
            var relationshipId = drawing.Descendants(A + "blip").Select(b => b.Attribute(R + "embed")?.Value).FirstOrDefault(v => v is not null)
                ?? drawing.Descendants().Attributes(R + "id").Select(a => a.Value).FirstOrDefault();
            if (relationshipId is null || !_relationships.TryGetValue(relationshipId, out var imageTarget)) return;
            var path = "word/" + imageTarget.TrimStart('/').Replace("../", "");
            var entry = _zip.GetEntry(path);
            if (entry is null) return;
            using var stream = entry.Open();
            // The bytes are copied into memory and decoded with OnLoad, so the bitmap does not
            // depend on the zip stream once that stream is closed.
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            memory.Position = 0;
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = memory;
            image.EndInit();
            image.Freeze();
            // Width is capped at 460, and height keeps the pixel aspect ratio; Math.Max guards
            // against a zero pixel width.
            double width = Math.Min(image.PixelWidth, 460);
            var picture = new System.Windows.Controls.Image
            {
                Source = image,
                Width = width,
                Height = width * image.PixelHeight / Math.Max(1, image.PixelWidth),
                Stretch = Stretch.Uniform
            };
            target.Add(new InlineUIContainer(picture));
        }
        catch
        {
            // Any decoding or reading failure adds a gray placeholder run instead of the image.
            target.Add(new Run("[Bild]") { Foreground = Brushes.Gray });
        }
    }

    private Table? BuildTable(XElement tbl)
    {
        var rowElements = tbl.Elements(W + "tr").ToList();
        if (rowElements.Count == 0) return null;
        // The column count is the largest number of w:tc in any row; gridSpan does not change it.
        var columnCount = rowElements.Max(r => r.Elements(W + "tc").Count());
        if (columnCount == 0) return null;

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 10) };
        var grid = tbl.Element(W + "tblGrid");
        var widths = grid?.Elements(W + "gridCol")
            .Select(c => c.Attribute(W + "w")?.Value)
            .Select(v => double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var w) ? w : 0.0)
            .ToList() ?? new List<double>();

        for (var i = 0; i < columnCount; i++)
        {
            var column = new TableColumn();
            // gridCol widths are in twips (twentieths of a point). Dividing by 20 gives points,
            // and multiplying by 96/72 gives device-independent pixels; for example, 2880 becomes
            // 144 pt, which is 192. Missing or zero widths leave the column on automatic width.
            if (i < widths.Count && widths[i] > 0) column.Width = new GridLength(widths[i] / 20.0 * 96.0 / 72.0);
            table.Columns.Add(column);
        }

        var border = new SolidColorBrush(Color.FromArgb(85, 128, 128, 128));
        var group = new TableRowGroup();
        foreach (var rowElement in rowElements)
        {
            var row = new TableRow();
            // Rows marked as repeating header rows are shown bold with a light gray tint.
            var isHeader = rowElement.Element(W + "trPr")?.Element(W + "tblHeader") is not null;
            if (isHeader)
            {
                row.FontWeight = FontWeights.Bold;
                row.Background = new SolidColorBrush(Color.FromArgb(34, 128, 128, 128));
            }
            foreach (var cellElement in rowElement.Elements(W + "tc"))
            {
                var cell = new TableCell
                {
                    Padding = new Thickness(6, 4, 6, 4),
                    BorderBrush = border,
                    BorderThickness = new Thickness(0, 0, 1, 1)
                };
                var span = cellElement.Element(W + "tcPr")?.Element(W + "gridSpan")?.Attribute(W + "val")?.Value;
                if (int.TryParse(span, out var columns) && columns > 1) cell.ColumnSpan = columns;
                var shading = cellElement.Element(W + "tcPr")?.Element(W + "shd")?.Attribute(W + "fill")?.Value;
                // Only explicit fills other than auto and white get a background; the fill is hex
                // without '#'.
                if (shading is not null && shading != "auto" && shading != "FFFFFF")
                {
                    try { cell.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + shading)); } catch { }
                }
                // Cell paragraphs are built with insideList true, so they never get heading
                // styling and list numbering is not applied. Nested tables are built recursively.
                foreach (var content in cellElement.Elements().Where(e => e.Name == W + "p" || e.Name == W + "tbl").ToList())
                {
                    if (content.Name == W + "tbl")
                    {
                        var nested = BuildTable(content);
                        if (nested is not null) cell.Blocks.Add(nested);
                    }
                    else cell.Blocks.Add(BuildParagraph(content, insideList: true));
                }
                // An empty cell still gets a paragraph, and rows without any w:tc are left out of
                // the table.
                if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                row.Cells.Add(cell);
            }
            if (row.Cells.Count > 0) group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        return table;
    }
}
