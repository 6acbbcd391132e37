// Stand-in for the QuestPDF library, which the package registry does not serve.
// It holds only the members that ReportsWindow, ReceiptsHistoryWindow and LowStockWindow call.
// The calls build a small tree of pages, containers, columns, tables and texts; GeneratePdf
// hands that tree to MigraDocCore, which lays it out (new pages as the content flows, table
// header rows repeated) and writes the PDF through PdfSharpCore.
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PdfSharpCore.Drawing;
using Mig = MigraDocCore.DocumentObjectModel;
using MigTables = MigraDocCore.DocumentObjectModel.Tables;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        /// <summary>
        /// Only Community exists here; QuestPDF also has Professional and Enterprise.
        /// </summary>
        Community
    }
}

namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }

        public float Height { get; }
    }

    public static class PageSizes
    {
        // A4 in points: 210 × 297 mm.
        public static readonly PageSize A4 = new PageSize(595.28f, 841.89f);
    }

    /// <summary>
    /// Material palette colours as "#RRGGBB"; Lighten5..1 are the light tones, Darken1..4 the dark ones.
    /// </summary>
    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";

        public static class Blue
        {
            public const string Lighten5 = "#E3F2FD";
            public const string Darken2 = "#1976D2";
            public const string Darken3 = "#1565C0";
        }

        public static class Green
        {
            public const string Lighten5 = "#E8F5E9";
            public const string Darken2 = "#388E3C";
            public const string Darken3 = "#2E7D32";
        }

        public static class Orange
        {
            public const string Lighten5 = "#FFF3E0";
            public const string Darken3 = "#EF6C00";
            public const string Darken4 = "#E65100";
        }

        public static class Red
        {
            public const string Lighten5 = "#FFEBEE";
            public const string Darken2 = "#D32F2F";
        }

        public static class Purple
        {
            public const string Lighten5 = "#F3E5F5";
            public const string Darken2 = "#7B1FA2";
        }

        public static class Teal
        {
            public const string Lighten5 = "#E0F2F1";
            public const string Darken3 = "#00695C";
        }

        public static class Grey
        {
            public const string Lighten4 = "#F5F5F5";
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
            public const string Lighten1 = "#BDBDBD";
            public const string Darken2 = "#616161";
            public const string Darken3 = "#424242";
        }
    }
}

namespace QuestPDF.Fluent
{
    public class Document
    {
        private readonly DocumentContainer container = new DocumentContainer();

        public static Document Create(Action<DocumentContainer> handler)
        {
            var document = new Document();
            handler(document.container);
            return document;
        }

        public void GeneratePdf(string filePath)
        {
            if (Settings.License == null)
                throw new InvalidOperationException("QuestPDF.Settings.License must be set before a document is generated.");

            Mig.Document document = CreateDocument();

            foreach (PageDescriptor page in container.Pages)
                page.Render(document.AddSection());

            var renderer = new MigraDocCore.Rendering.PdfDocumentRenderer(true) { Document = document };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(filePath);
        }

        /// <summary>
        /// A font with Cyrillic glyphs that the machine has: Arial on Windows, Liberation Sans
        /// elsewhere (Arial's letter widths). Not DejaVu Sans: PdfSharpCore's font subset follows a
        /// composite glyph one level only, and DejaVu Sans builds ї, Ї, ё and Ё from glyphs that are
        /// themselves composite, so those letters came out blank.
        /// </summary>
        internal static readonly string FontName = OperatingSystem.IsWindows() ? "Arial" : "Liberation Sans";

        internal const float FontSize = 12;

        internal static Mig.Document CreateDocument()
        {
            var document = new Mig.Document();
            Mig.Style normal = document.Styles["Normal"];
            normal.Font.Name = FontName;
            normal.Font.Size = FontSize;
            return document;
        }
    }

    public class DocumentContainer
    {
        internal List<PageDescriptor> Pages { get; } = new List<PageDescriptor>();

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    public class PageDescriptor
    {
        private float margin;
        private PageSize size = PageSizes.A4;
        private readonly Container header = new Container();
        private readonly Container content = new Container();
        private readonly Container footer = new Container();

        public void Margin(float value) => margin = value;

        public void Size(PageSize pageSize) => size = pageSize;

        public Container Header() => header;

        public Container Content() => content;

        public Container Footer() => footer;

        /// <summary>
        /// The header and footer stand inside the margin; the content starts below the header and
        /// ends above the footer, so the top and bottom margins grow by their measured heights.
        /// </summary>
        internal void Render(Mig.Section section)
        {
            float width = size.Width - 2 * margin;

            SetUp(section.PageSetup, margin + Measure(header, width), margin + Measure(footer, width));
            section.PageSetup.HeaderDistance = section.PageSetup.FooterDistance = Mig.Unit.FromPoint(margin);

            header.Render(section.Headers.Primary.Elements, null, width, 0, 0);
            content.Render(section.Elements, null, width, 0, 0);
            footer.Render(section.Footers.Primary.Elements, null, width, 0, 0);
        }

        private void SetUp(Mig.PageSetup setup, float top, float bottom)
        {
            setup.PageWidth = Mig.Unit.FromPoint(size.Width);
            setup.PageHeight = Mig.Unit.FromPoint(size.Height);
            setup.LeftMargin = setup.RightMargin = Mig.Unit.FromPoint(margin);
            setup.TopMargin = Mig.Unit.FromPoint(top);
            setup.BottomMargin = Mig.Unit.FromPoint(bottom);
        }

        /// <summary>
        /// Lays the box out alone at the top of a scratch page and returns how far down it reaches.
        /// </summary>
        private float Measure(Container box, float width)
        {
            Mig.Document document = Document.CreateDocument();
            Mig.Section section = document.AddSection();
            SetUp(section.PageSetup, 0, 0);
            box.Render(section.Elements, null, width, 0, 0);

            if (section.Elements.Count == 0)
                return 0;

            var renderer = new MigraDocCore.Rendering.DocumentRenderer(document);
            renderer.PrepareDocument();

            return (float)renderer.GetRenderInfoFromPage(1)
                .Max(x => x.LayoutInfo.ContentArea.Y.Point + x.LayoutInfo.ContentArea.Height.Point);
        }
    }

    /// <summary>
    /// One box of the layout. Padding, background, border and alignment apply to what it holds:
    /// a text, a column of boxes or a table.
    /// </summary>
    public class Container
    {
        private float paddingLeft, paddingTop, paddingRight, paddingBottom;
        private string background = "";
        private float borderWidth;
        private string borderColor = Colors.Black;
        private Mig.ParagraphAlignment? alignment;
        private TextDescriptor? text;
        private ColumnDescriptor? column;
        private TableDescriptor? table;

        public Container Padding(float value)
        {
            paddingLeft += value;
            paddingTop += value;
            paddingRight += value;
            paddingBottom += value;
            return this;
        }

        public Container PaddingTop(float value)
        {
            paddingTop += value;
            return this;
        }

        public Container Background(string color)
        {
            background = color;
            return this;
        }

        public Container Border(float width)
        {
            borderWidth = width;
            return this;
        }

        public Container BorderColor(string color)
        {
            borderColor = color;
            return this;
        }

        /// <summary>
        /// Here alignment only sets the paragraph alignment of a text held directly by this box,
        /// and a column or table is not moved; QuestPDF aligns whatever child the container holds.
        /// </summary>
        public Container AlignRight()
        {
            alignment = Mig.ParagraphAlignment.Right;
            return this;
        }

        public Container AlignCenter()
        {
            alignment = Mig.ParagraphAlignment.Center;
            return this;
        }

        /// <summary>
        /// Text, Column and Table each set their own field, so one box can hold all three, and a
        /// second Text call replaces the first; QuestPDF lets a container take only one child and
        /// throws on a second.
        /// </summary>
        public TextSpanDescriptor Text(string value)
        {
            text = new TextDescriptor();
            return text.Span(value);
        }

        public void Text(Action<TextDescriptor> handler)
        {
            text = new TextDescriptor();
            handler(text);
        }

        public void Column(Action<ColumnDescriptor> handler)
        {
            column = new ColumnDescriptor();
            handler(column);
        }

        public void Table(Action<TableDescriptor> handler)
        {
            table = new TableDescriptor();
            handler(table);
        }

        /// <summary>
        /// Adds the box to the elements of a section, header, footer or table cell, whose width is
        /// areaWidth; left and right are the indents of the enclosing boxes. The cell, when given,
        /// takes the background and border. Left and right padding add to the indents, top and
        /// bottom padding become spacer paragraphs.
        /// </summary>
        internal void Render(Mig.DocumentElements elements, MigTables.Cell? cell, float areaWidth, float left, float right)
        {
            // Background and border take effect only when the box is a table cell and are dropped
            // elsewhere, while QuestPDF draws them around any container.
            if (cell != null)
            {
                if (background != "")
                    cell.Shading.Color = ParseColor(background);

                if (borderWidth > 0)
                {
                    cell.Borders.Width = Mig.Unit.FromPoint(borderWidth);
                    cell.Borders.Color = ParseColor(borderColor);
                }
            }

            AddSpace(elements, paddingTop);

            left += paddingLeft;
            right += paddingRight;

            if (text != null)
            {
                Mig.Paragraph paragraph = text.Render(elements, areaWidth - left - right);
                paragraph.Format.LeftIndent = Mig.Unit.FromPoint(left);
                paragraph.Format.RightIndent = Mig.Unit.FromPoint(right);

                if (alignment != null)
                    paragraph.Format.Alignment = alignment.Value;
            }

            column?.Render(elements, areaWidth, left, right);
            table?.Render(elements, left, areaWidth - left - right);

            AddSpace(elements, paddingBottom);
        }

        internal static void AddSpace(Mig.DocumentElements elements, float height)
        {
            if (height <= 0)
                return;

            Mig.Paragraph spacer = elements.AddParagraph();
            spacer.Format.LineSpacingRule = Mig.LineSpacingRule.Exactly;
            spacer.Format.LineSpacing = Mig.Unit.FromPoint(height);
            spacer.Format.Font.Size = 1;
        }

        /// <summary>
        /// Reads exactly six hex digits after an optional #. QuestPDF also accepts colour strings
        /// with an alpha channel, which this reads as the wrong colour or rejects with an
        /// exception.
        /// </summary>
        internal static Mig.Color ParseColor(string hex)
        {
            string value = hex.TrimStart('#');

            return new Mig.Color(
                Convert.ToByte(value.Substring(0, 2), 16),
                Convert.ToByte(value.Substring(2, 2), 16),
                Convert.ToByte(value.Substring(4, 2), 16));
        }
    }

    public class ColumnDescriptor
    {
        private readonly List<Container> items = new List<Container>();
        private float spacing;

        public Container Item()
        {
            var item = new Container();
            items.Add(item);
            return item;
        }

        public void Spacing(float value) => spacing = value;

        internal void Render(Mig.DocumentElements elements, float areaWidth, float left, float right)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0)
                    Container.AddSpace(elements, spacing);

                items[i].Render(elements, null, areaWidth, left, right);
            }
        }
    }

    public class TableColumnsDefinitionDescriptor
    {
        // A positive value is a constant width in points, a negative one a relative share.
        internal List<float> Columns { get; } = new List<float>();

        public void ConstantColumn(float width) => Columns.Add(width);

        public void RelativeColumn(float size = 1) => Columns.Add(-size);
    }

    public class TableCellDescriptor
    {
        internal List<Container> Cells { get; } = new List<Container>();

        public Container Cell()
        {
            var cell = new Container();
            Cells.Add(cell);
            return cell;
        }
    }

    /// <summary>
    /// Cells fill the table row by row, as many to a row as there are columns.
    /// </summary>
    public class TableDescriptor
    {
        private readonly TableColumnsDefinitionDescriptor columns = new TableColumnsDefinitionDescriptor();
        private readonly TableCellDescriptor header = new TableCellDescriptor();
        private readonly TableCellDescriptor body = new TableCellDescriptor();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(columns);

        public void Header(Action<TableCellDescriptor> handler) => handler(header);

        public Container Cell() => body.Cell();

        internal void Render(Mig.DocumentElements elements, float indent, float width)
        {
            List<float> definitions = columns.Columns;

            if (definitions.Count == 0)
                return;

            float constantWidth = definitions.Where(x => x > 0).Sum();
            float relativeShares = -definitions.Where(x => x < 0).Sum();
            float shareWidth = relativeShares > 0 ? Math.Max(0, width - constantWidth) / relativeShares : 0;

            MigTables.Table table = elements.AddTable();
            table.Rows.LeftIndent = Mig.Unit.FromPoint(indent);
            table.LeftPadding = table.RightPadding = table.TopPadding = table.BottomPadding = 0;

            var widths = definitions.Select(x => x > 0 ? x : -x * shareWidth).ToList();

            foreach (float columnWidth in widths)
                table.AddColumn(Mig.Unit.FromPoint(columnWidth));

            AddRows(table, header.Cells, widths, true);
            AddRows(table, body.Cells, widths, false);
        }

        private static void AddRows(MigTables.Table table, List<Container> cells, List<float> widths, bool isHeader)
        {
            MigTables.Row? row = null;

            for (int i = 0; i < cells.Count; i++)
            {
                int columnIndex = i % widths.Count;

                if (columnIndex == 0)
                {
                    row = table.AddRow();
                    row.HeadingFormat = isHeader;
                }

                MigTables.Cell cell = row!.Cells[columnIndex];
                cells[i].Render(cell.Elements, cell, widths[columnIndex], 0, 0);
            }
        }
    }

    public class TextDescriptor
    {
        // Each part is a text span, or a page number field that the renderer fills in.
        private readonly List<object> parts = new List<object>();

        public TextSpanDescriptor Span(string text)
        {
            var span = new TextSpanDescriptor(text);
            parts.Add(span);
            return span;
        }

        public void CurrentPageNumber() => parts.Add(PageField.Current);

        public void TotalPages() => parts.Add(PageField.Total);

        internal Mig.Paragraph Render(Mig.DocumentElements elements, float width)
        {
            Mig.Paragraph paragraph = elements.AddParagraph();

            foreach (object part in parts)
            {
                if (part is TextSpanDescriptor span)
                    span.Render(paragraph, width);
                else if ((PageField)part == PageField.Current)
                    paragraph.AddPageField();
                else
                    paragraph.AddNumPagesField();
            }

            return paragraph;
        }

        private enum PageField
        {
            Current,
            Total
        }
    }

    public class TextSpanDescriptor
    {
        private static readonly XGraphics Measurer =
            XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);

        private readonly string text;
        private float? fontSize;
        private bool bold;
        private bool italic;
        private string color = "";

        internal TextSpanDescriptor(string text)
        {
            this.text = text ?? "";
        }

        public TextSpanDescriptor FontSize(float value)
        {
            fontSize = value;
            return this;
        }

        public TextSpanDescriptor Bold()
        {
            bold = true;
            return this;
        }

        public TextSpanDescriptor Italic()
        {
            italic = true;
            return this;
        }

        public TextSpanDescriptor FontColor(string value)
        {
            color = value;
            return this;
        }

        /// <summary>
        /// MigraDoc draws a word wider than the width left for text on past the cell edge; QuestPDF
        /// breaks it there. So such a word is cut into pieces that fit, with line breaks between.
        /// </summary>
        internal void Render(Mig.Paragraph paragraph, float width)
        {
            Mig.FormattedText formatted = paragraph.AddFormattedText();

            if (fontSize != null)
                formatted.Font.Size = fontSize.Value;

            formatted.Font.Bold = bold;
            formatted.Font.Italic = italic;

            if (color != "")
                formatted.Font.Color = Container.ParseColor(color);

            var font = new XFont(Document.FontName, fontSize ?? Document.FontSize,
                (bold ? XFontStyle.Bold : XFontStyle.Regular) | (italic ? XFontStyle.Italic : XFontStyle.Regular));
            var lines = new List<string> { "" };
            string[] words = text.Split(' ');

            for (int i = 0; i < words.Length; i++)
            {
                string piece = "";
                lines[^1] += i > 0 ? " " : "";

                foreach (char letter in words[i])
                {
                    if (piece != "" && Measurer.MeasureString(piece + letter, font).Width > width)
                    {
                        lines[^1] += piece;
                        lines.Add("");
                        piece = "";
                    }

                    piece += letter;
                }

                lines[^1] += piece;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0)
                    formatted.AddLineBreak();

                formatted.AddText(lines[i]);
            }
        }
    }
}
