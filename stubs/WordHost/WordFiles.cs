/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Opening and saving files, and Range.WordOpenXML.
 *   .txt  : one paragraph a line (UTF-8 unless the file has another byte-order mark).
 *   .docx : word/document.xml read into the model: paragraphs with their runs' text and direct
 *           formatting (font, size, bold, italic, underline, caps, colour, highlight), paragraph
 *           formatting (alignment, indents, spacing, line spacing, borders, tabs), tables (rows,
 *           cells, widths, borders), sections (page size, margins, numbering, headers and footers
 *           from their parts), PAGE/NUMPAGES fields, pictures (inline shapes) and floating
 *           shapes (name, position, size, text). The Normal style and document defaults from
 *           styles.xml are the base; other styles, lists and comments are not read.
 * Saving writes .txt, or a .docx of the same parts (floating shapes and pictures are left out).
 * WordOpenXML gives the range's paragraphs and the shapes anchored in them as one XML package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    internal static class WordFiles
    {
        internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        internal static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        internal static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        internal static readonly XNamespace WPS = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
        internal static readonly XNamespace V = "urn:schemas-microsoft-com:vml";
        internal static readonly XNamespace MC = "http://schemas.openxmlformats.org/markup-compatibility/2006";

        public static void Load(WordDocument doc, string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // This stub opens only these extensions and throws for any other, whereas Word also
            // opens formats such as .doc, .rtf and .htm by converting them.
            if (ext == ".docx" || ext == ".docm" || ext == ".dotx" || ext == ".dotm") new DocxReader(doc, path).Read();
            else if (ext == ".txt" || ext == "") LoadText(doc, path);
            else throw Errors.Word("The stand-in Word opens .txt and .docx files only: " + path);
        }

        private static void LoadText(WordDocument doc, string path)
        {
            string text = File.ReadAllText(path, Encoding.UTF8).Replace("\r\n", "\n").Replace('\r', '\n');
            if (text.EndsWith("\n")) text = text.Substring(0, text.Length - 1);
            Story main = doc.State.Main;
            int pos = 0;
            main.Insert(ref pos, text);
        }

        /// <summary>Format -1 goes by the extension; 2..7 (Word's text formats) or .txt write text; 17 (PDF) is refused.</summary>
        public static void Save(WordDocument doc, string path, int format)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // This stub refuses PDF, whereas Word's SaveAs2 with wdFormatPDF writes a PDF file.
            if (format == (int)WdSaveFormat.wdFormatPDF || ext == ".pdf") throw Errors.Word("The stand-in Word can't save a PDF.");
            // In this stub every format from 2 to 7 writes the same UTF-8 lines without a
            // byte-order mark. Word writes RTF for format 6 (wdFormatRTF) and Unicode text for
            // format 7, not plain lines.
            if ((format >= 2 && format <= 7) || (format < 0 && ext == ".txt"))
            {
                Story main = doc.State.Main;
                StoryIndex idx = main.Index;
                var lines = idx.Paras.Select(p => main.Slice(p.Start, p.End).TrimEnd('\r', '\a', '\f').Replace("\v", "\r\n").Replace("\u0001", ""));
                File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
                return;
            }
            // Every other format is written as .docx here, including wdFormatDocument (0, the
            // older binary .doc) and wdFormatHTML (8). Word writes each of those in its own
            // format.
            DocxWriter.Write(doc, path);
        }

        public static string RangeXml(WordRange r)
        {
            var sb = new StringBuilder();
            // The package this stub builds holds only the document part. Range.WordOpenXML in Word
            // also carries relationship, style, settings, theme and font-table parts alongside it.
            sb.Append("<?xml version=\"1.0\" standalone=\"yes\"?><pkg:package xmlns:pkg=\"http://schemas.microsoft.com/office/2006/xmlPackage\">");
            sb.Append("<pkg:part pkg:name=\"/word/document.xml\" pkg:contentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"><pkg:xmlData>");
            sb.Append("<w:document ").Append(DocxWriter.Namespaces).Append("><w:body>");
            sb.Append(DocxWriter.Body(r.Story, r.start, r.end, r.Doc, shapes: true, parts: null));
            sb.Append("</w:body></w:document></pkg:xmlData></pkg:part></pkg:package>");
            return sb.ToString();
        }

        internal static float Twips(XElement e, string attribute, float fallback = 0f)
        {
            string v = (string)e?.Attribute(W + attribute);
            return v != null && float.TryParse(v, NumberStyles.Float, Inv.C, out float f) ? f / 20f : fallback;
        }

        internal static string Val(XElement e, string attribute = "val") => (string)e?.Attribute(W + attribute);

        /// <summary>An on/off property: present means on unless its val says false.</summary>
        internal static int? OnOff(XElement parent, string name)
        {
            XElement e = parent?.Element(W + name);
            if (e == null) return null;
            string v = Val(e);
            return v == null || v == "1" || v == "true" || v == "on" ? -1 : 0;
        }

        internal static WdColor ColorOf(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex == "auto" || hex.Length != 6) return WdColor.wdColorAutomatic;
            int rgb = int.Parse(hex, NumberStyles.HexNumber, Inv.C);
            return (WdColor)(((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF));
        }

        internal static string HexOf(WdColor color)
        {
            if (color == WdColor.wdColorAutomatic) return "auto";
            int c = (int)color;
            return ((c & 0xFF) << 16 | (c & 0xFF00) | ((c >> 16) & 0xFF)).ToString("X6", Inv.C);
        }

        internal static readonly string[] Highlights =
            { "none", "black", "blue", "cyan", "green", "magenta", "red", "yellow", "white", "darkBlue", "darkCyan", "darkGreen", "darkMagenta", "darkRed", "darkYellow", "darkGray", "lightGray" };

        internal static readonly string[] Alignments = { "left", "center", "right", "both", "distribute" };
        internal static readonly string[] NumberFormats = { "decimal", "upperRoman", "lowerRoman", "upperLetter", "lowerLetter" };
        internal static readonly string[] SectionTypes = { "continuous", "nextColumn", "nextPage", "evenPage", "oddPage" };
    }

    /// <summary>Reads a .docx into a document.</summary>
    internal sealed class DocxReader
    {
        private static readonly XNamespace W = WordFiles.W;
        private readonly WordDocument _doc;
        private readonly string _path;
        private readonly Dictionary<string, string> _rels = new Dictionary<string, string>();
        private ZipArchive _zip;
        private FontProps _baseFont = FontProps.Default;
        private ParaProps _basePara = new ParaProps();
        private string _minorFont = "Calibri", _majorFont = "Calibri Light";

        public DocxReader(WordDocument doc, string path) { _doc = doc; _path = path; }

        /// <summary>Characters gathered for one story, put in at once.</summary>
        private sealed class Builder
        {
            public readonly Story Story;
            public readonly StringBuilder Text = new StringBuilder();
            public readonly List<CharInfo> Infos = new List<CharInfo>();
            public readonly List<KeyValuePair<ShapeData, int>> Shapes = new List<KeyValuePair<ShapeData, int>>();
            public readonly Stack<KeyValuePair<StringBuilder, FieldData>> Fields = new Stack<KeyValuePair<StringBuilder, FieldData>>();
            public CellData Cell;
            public FieldData Field;
            public Builder(Story story) { Story = story; }

            public void Add(string s, FontProps font, object tag = null)
            {
                foreach (char c in s)
                {
                    Text.Append(c);
                    Infos.Add(new CharInfo { Font = font, Cell = Cell, Tag = tag ?? Field });
                }
            }

            public void Mark(char c, FontProps font, ParaProps para, object tag = null)
            {
                Text.Append(c);
                Infos.Add(new CharInfo { Font = font, Para = para, Cell = Cell, Tag = tag });
            }

            public void Flush(WordDocument doc)
            {
                Story.RemoveRaw(0, Story.Length);
                Story.InsertRaw(0, Text.ToString(), Infos);
                Story.EnsureFinalMark();
                foreach (var s in Shapes)
                {
                    s.Key.Anchor = new WordRange(Story, s.Value, s.Value);
                    doc.State.Shapes.Add(s.Key);
                }
            }
        }

        private XDocument Part(string name)
        {
            ZipArchiveEntry e = _zip.GetEntry(name);
            if (e == null) return null;
            using (Stream s = e.Open()) return XDocument.Load(s);
        }

        public void Read()
        {
            using (_zip = new ZipArchive(File.OpenRead(_path), ZipArchiveMode.Read))
            {
                XDocument document = Part("word/document.xml") ?? throw Errors.Word("Word found unreadable content: no word/document.xml in " + _path);
                XDocument rels = Part("word/_rels/document.xml.rels");
                if (rels != null)
                    foreach (XElement rel in rels.Root.Elements())
                        _rels[(string)rel.Attribute("Id") ?? ""] = (string)rel.Attribute("Target") ?? "";
                ReadTheme();
                ReadStyles();
                XElement body = document.Root.Element(W + "body");
                var b = new Builder(_doc.State.Main);
                if (body != null) ReadBlocks(body, b);
                XElement last = body?.Element(W + "sectPr");
                if (last != null) _doc.State.LastSection = ReadSection(last, _doc.State.LastSection);
                b.Flush(_doc);
            }
        }

        private void ReadTheme()
        {
            XDocument theme = Part("word/theme/theme1.xml");
            if (theme == null) return;
            XNamespace a = WordFiles.A;
            _minorFont = (string)theme.Descendants(a + "minorFont").Elements(a + "latin").Attributes("typeface").FirstOrDefault() ?? _minorFont;
            _majorFont = (string)theme.Descendants(a + "majorFont").Elements(a + "latin").Attributes("typeface").FirstOrDefault() ?? _majorFont;
        }

        private void ReadStyles()
        {
            XDocument styles = Part("word/styles.xml");
            if (styles == null) return;
            XElement defaults = styles.Root.Element(W + "docDefaults");
            // Without these Word's own defaults are Times New Roman 10 pt and no spacing.
            _baseFont = FontProps.Default.With(f => { f.Name = f.NameOther = "Times New Roman"; f.Size = 10f; });
            _basePara = new ParaProps { SpaceAfter = 0f, LineSpacing = 12f, LineSpacingRule = WdLineSpacing.wdLineSpaceSingle };
            _baseFont = Font(defaults?.Element(W + "rPrDefault")?.Element(W + "rPr"), _baseFont);
            _basePara = Para(defaults?.Element(W + "pPrDefault")?.Element(W + "pPr"), _basePara);
            XElement normal = styles.Root.Elements(W + "style")
                .FirstOrDefault(s => (string)s.Attribute(W + "type") == "paragraph" && ((string)s.Attribute(W + "default") == "1" || (string)s.Attribute(W + "styleId") == "Normal"));
            _baseFont = Font(normal?.Element(W + "rPr"), _baseFont);
            _basePara = Para(normal?.Element(W + "pPr"), _basePara);
        }

        private void ReadBlocks(XElement container, Builder b)
        {
            foreach (XElement e in container.Elements())
            {
                string name = e.Name.LocalName;
                if (e.Name.Namespace != W) continue;
                if (name == "p") ReadParagraph(e, b);
                else if (name == "tbl")
                {
                    if (b.Cell != null) ReadFlat(e, b);
                    else ReadTable(e, b);
                }
                else if (name == "sdt") ReadBlocks(e.Element(W + "sdtContent") ?? new XElement("none"), b);
                else if (name == "customXml") ReadBlocks(e, b);
            }
        }

        /// <summary>A table nested in a cell: its paragraphs go into the cell (the stand-in makes no nested tables).</summary>
        private void ReadFlat(XElement table, Builder b)
        {
            foreach (XElement p in table.Descendants(W + "p")) ReadParagraph(p, b);
        }

        private void ReadParagraph(XElement p, Builder b)
        {
            XElement pPr = p.Element(W + "pPr");
            ParaProps para = Para(pPr, _basePara);
            FontProps markFont = Font(pPr?.Element(W + "rPr"), _baseFont);
            int start = b.Text.Length;
            ReadInline(p, b, start);
            XElement sectPr = pPr?.Element(W + "sectPr");
            if (sectPr != null && b.Story.Type == WdStoryType.wdMainTextStory && b.Cell == null)
                b.Mark('\f', markFont, para, ReadSection(sectPr, new SectionData()));
            else b.Mark('\r', markFont, para);
        }

        private void ReadInline(XElement container, Builder b, int paraStart)
        {
            foreach (XElement e in container.Elements())
            {
                if (e.Name == WordFiles.MC + "AlternateContent")
                {
                    XElement choice = e.Element(WordFiles.MC + "Choice");
                    if (choice != null) ReadInline(choice, b, paraStart);
                    continue;
                }
                if (e.Name.Namespace != W) continue;
                switch (e.Name.LocalName)
                {
                    case "r": ReadRun(e, b, paraStart); break;
                    // Tracked insertions are read as plain text here, and deletions (w:del) are
                    // never read, so no revisions remain. Word keeps both as revisions.
                    case "hyperlink": case "ins": case "smartTag": case "customXml": case "dir": case "bdo": ReadInline(e, b, paraStart); break;
                    case "sdt": ReadInline(e.Element(W + "sdtContent") ?? new XElement("none"), b, paraStart); break;
                    case "fldSimple":
                        {
                            FieldData outer = b.Field;
                            b.Field = FieldOf((string)e.Attribute(W + "instr") ?? "");
                            int before = b.Text.Length;
                            ReadInline(e, b, paraStart);
                            if (b.Text.Length == before) b.Add(b.Field.Code, _baseFont);
                            b.Field = outer;
                            break;
                        }
                }
            }
        }

        private static FieldData FieldOf(string code)
        {
            code = code.Trim();
            string keyword = code.Split(' ')[0].ToUpperInvariant();
            // This stub types only PAGE and NUMPAGES; every other field code becomes wdFieldEmpty.
            // Word gives each field its own type, such as wdFieldDate for DATE.
            var type = keyword == "PAGE" ? WdFieldType.wdFieldPage : keyword == "NUMPAGES" ? WdFieldType.wdFieldNumPages : WdFieldType.wdFieldEmpty;
            return new FieldData { Type = type, Code = code };
        }

        private void ReadRun(XElement r, Builder b, int paraStart)
        {
            FontProps font = Font(r.Element(W + "rPr"), _baseFont);
            foreach (XElement e in r.Elements())
            {
                if (e.Name == WordFiles.MC + "AlternateContent")
                {
                    XElement choice = e.Element(WordFiles.MC + "Choice");
                    if (choice != null) ReadRun(new XElement(W + "r", r.Element(W + "rPr"), choice.Elements()), b, paraStart);
                    continue;
                }
                switch (e.Name.LocalName)
                {
                    case "t": b.Add(e.Value, font); break;
                    case "tab": b.Add("\t", font); break;
                    case "br":
                        string type = WordFiles.Val(e, "type");
                        b.Add(type == "page" ? "\f" : type == "column" ? "\u000E" : "\v", font);
                        break;
                    case "cr": b.Add("\v", font); break;
                    case "noBreakHyphen": b.Add("\u001E", font); break;
                    case "softHyphen": b.Add("\u001F", font); break;
                    case "sym":
                        string hex = WordFiles.Val(e, "char");
                        if (hex != null && int.TryParse(hex, NumberStyles.HexNumber, Inv.C, out int code))
                            b.Add(((char)(code >= 0xF000 ? code - 0xF000 : code)).ToString(), font.With(f => f.Name = f.NameOther = WordFiles.Val(e, "font") ?? f.Name));
                        break;
                    case "fldChar":
                        string kind = WordFiles.Val(e, "fldCharType");
                        if (kind == "begin") b.Fields.Push(new KeyValuePair<StringBuilder, FieldData>(new StringBuilder(), null));
                        else if (kind == "separate" && b.Fields.Count > 0)
                        {
                            var top = b.Fields.Pop();
                            FieldData field = FieldOf(top.Key.ToString());
                            b.Fields.Push(new KeyValuePair<StringBuilder, FieldData>(top.Key, field));
                            b.Field = field;
                        }
                        else if (kind == "end" && b.Fields.Count > 0)
                        {
                            b.Fields.Pop();
                            b.Field = b.Fields.Count > 0 ? b.Fields.Peek().Value : null;
                        }
                        break;
                    case "instrText":
                        if (b.Fields.Count > 0 && b.Fields.Peek().Value == null) b.Fields.Peek().Key.Append(e.Value);
                        break;
                    case "drawing":
                        ReadDrawing(e, b, font, paraStart);
                        break;
                    case "pict":
                        foreach (XElement shape in e.Elements().Where(x => x.Name.Namespace == WordFiles.V))
                            b.Shapes.Add(new KeyValuePair<ShapeData, int>(VmlShape(shape), paraStart));
                        break;
                }
            }
        }

        private void ReadDrawing(XElement drawing, Builder b, FontProps font, int paraStart)
        {
            XNamespace wp = WordFiles.WP;
            if (drawing.Element(wp + "inline") is XElement inline)
            {
                bool chart = inline.Descendants(WordFiles.A + "graphicData").Any(g => ((string)g.Attribute("uri") ?? "").Contains("chart"));
                b.Add("\u0001", font, new InlineShapeData { Type = chart ? WdInlineShapeType.wdInlineShapeChart : WdInlineShapeType.wdInlineShapePicture });
                return;
            }
            XElement anchor = drawing.Element(wp + "anchor");
            if (anchor == null) return;
            var data = new ShapeData { Name = (string)anchor.Element(wp + "docPr")?.Attribute("name") ?? "" };
            XElement extent = anchor.Element(wp + "extent");
            data.Width = Emu(extent, "cx");
            data.Height = Emu(extent, "cy");
            XElement h = anchor.Element(wp + "positionH"), v = anchor.Element(wp + "positionV");
            data.Left = Emu(h?.Element(wp + "posOffset"));
            data.Top = Emu(v?.Element(wp + "posOffset"));
            data.RelativeHorizontalPosition = (string)h?.Attribute("relativeFrom") == "page" ? WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage
                : (string)h?.Attribute("relativeFrom") == "margin" ? WdRelativeHorizontalPosition.wdRelativeHorizontalPositionMargin
                : WdRelativeHorizontalPosition.wdRelativeHorizontalPositionColumn;
            data.RelativeVerticalPosition = (string)v?.Attribute("relativeFrom") == "page" ? WdRelativeVerticalPosition.wdRelativeVerticalPositionPage
                : (string)v?.Attribute("relativeFrom") == "margin" ? WdRelativeVerticalPosition.wdRelativeVerticalPositionMargin
                : WdRelativeVerticalPosition.wdRelativeVerticalPositionParagraph;
            string geometry = (string)anchor.Descendants(WordFiles.A + "prstGeom").Attributes("prst").FirstOrDefault() ?? "";
            bool line = geometry == "line" || geometry.Contains("Connector") || anchor.Descendants(WordFiles.WPS + "cNvCnPr").Any();
            bool picture = anchor.Descendants().Any(x => x.Name.LocalName == "pic");
            data.Type = line ? 9 : picture ? 13 : 1;
            if (line) data.FillSolid = false;
            if (anchor.Element(wp + "wrapNone") != null) data.Wrap = WdWrapType.wdWrapNone;
            else if (anchor.Element(wp + "wrapTopAndBottom") != null) data.Wrap = WdWrapType.wdWrapTopBottom;
            else if (anchor.Element(wp + "wrapSquare") != null) data.Wrap = WdWrapType.wdWrapSquare;
            XElement textBox = anchor.Descendants(WordFiles.WPS + "txbx").FirstOrDefault();
            if (textBox != null || data.Type == 1) data.Text = TextFrame(textBox?.Element(W + "txbxContent"), data);
            b.Shapes.Add(new KeyValuePair<ShapeData, int>(data, paraStart));
        }

        private ShapeData VmlShape(XElement shape)
        {
            bool line = shape.Name.LocalName == "line";
            var data = new ShapeData { Type = line ? 9 : 1, Name = (string)shape.Attribute("id") ?? "", FillSolid = !line };
            XElement textBox = shape.Element(WordFiles.V + "textbox");
            if (!line) data.Text = TextFrame(textBox?.Element(W + "txbxContent"), data);
            return data;
        }

        private Story TextFrame(XElement content, ShapeData owner)
        {
            var story = new Story(_doc, WdStoryType.wdTextFrameStory) { Owner = owner };
            var b = new Builder(story);
            if (content != null) ReadBlocks(content, b);
            b.Flush(_doc);
            return story;
        }

        private static float Emu(XElement e, string attribute = null)
        {
            string v = attribute == null ? e?.Value : (string)e?.Attribute(attribute);
            return v != null && long.TryParse(v, out long emu) ? emu / 12700f : 0f;
        }

        private void ReadTable(XElement tbl, Builder b)
        {
            var t = new TableData { Story = b.Story };
            XElement tblPr = tbl.Element(W + "tblPr");
            t.Title = WordFiles.Val(tblPr?.Element(W + "tblCaption")) ?? "";
            ReadBorders(tblPr?.Element(W + "tblBorders"), t.Borders);
            string jc = WordFiles.Val(tblPr?.Element(W + "jc"));
            t.RowAlignment = jc == "center" ? WdRowAlignment.wdAlignRowCenter : jc == "right" || jc == "end" ? WdRowAlignment.wdAlignRowRight : WdRowAlignment.wdAlignRowLeft;
            t.RowLeftIndent = WordFiles.Twips(tblPr?.Element(W + "tblInd"), "w");
            ReadPreferred(tblPr?.Element(W + "tblW"), (w, type) => { t.PreferredWidth = w; t.PreferredWidthType = type; });
            XElement margins = tblPr?.Element(W + "tblCellMar");
            if (margins != null)
            {
                t.TopPadding = WordFiles.Twips(margins.Element(W + "top"), "w", t.TopPadding);
                t.BottomPadding = WordFiles.Twips(margins.Element(W + "bottom"), "w", t.BottomPadding);
                t.LeftPadding = WordFiles.Twips(margins.Element(W + "left") ?? margins.Element(W + "start"), "w", t.LeftPadding);
                t.RightPadding = WordFiles.Twips(margins.Element(W + "right") ?? margins.Element(W + "end"), "w", t.RightPadding);
            }
            t.AllowAutoFit = WordFiles.Val(tblPr?.Element(W + "tblLayout"), "type") != "fixed";
            var grid = tbl.Element(W + "tblGrid")?.Elements(W + "gridCol").Select(g => WordFiles.Twips(g, "w")).ToList() ?? new List<float>();
            foreach (XElement tr in tbl.Elements(W + "tr"))
            {
                var row = new RowData { Table = t };
                t.Rows.Add(row);
                XElement trPr = tr.Element(W + "trPr");
                if (WordFiles.OnOff(trPr, "tblHeader") is int heading) row.HeadingFormat = heading;
                XElement height = trPr?.Element(W + "trHeight");
                if (height != null)
                {
                    row.Height = WordFiles.Twips(height, "val");
                    row.HeightRule = WordFiles.Val(height, "hRule") == "exact" ? WdRowHeightRule.wdRowHeightExactly : WdRowHeightRule.wdRowHeightAtLeast;
                }
                int gridIndex = 0;
                foreach (XElement tc in tr.Elements(W + "tc"))
                {
                    XElement tcPr = tc.Element(W + "tcPr");
                    int span = int.TryParse(WordFiles.Val(tcPr?.Element(W + "gridSpan")), out int g) ? g : 1;
                    float gridWidth = grid.Skip(gridIndex).Take(span).Sum();
                    gridIndex += span;
                    var cell = new CellData { Row = row, Width = gridWidth > 0 ? gridWidth : 451.3f / Math.Max(1, tr.Elements(W + "tc").Count()) };
                    ReadPreferred(tcPr?.Element(W + "tcW"), (w, type) =>
                    {
                        cell.PreferredWidth = w;
                        cell.PreferredWidthType = type;
                        if (type == WdPreferredWidthType.wdPreferredWidthPoints && w > 0) cell.Width = w;
                    });
                    // In this stub a vMerge only sets the table's flag. Each merged-down cell is
                    // still read as a separate cell with its own text, whereas Word shows the run
                    // as one merged cell.
                    if (tcPr?.Element(W + "vMerge") != null) t.VerticallyMerged = true;
                    string vAlign = WordFiles.Val(tcPr?.Element(W + "vAlign"));
                    cell.VerticalAlignment = vAlign == "center" ? WdCellVerticalAlignment.wdCellAlignVerticalCenter
                        : vAlign == "bottom" ? WdCellVerticalAlignment.wdCellAlignVerticalBottom : WdCellVerticalAlignment.wdCellAlignVerticalTop;
                    ReadBorders(tcPr?.Element(W + "tcBorders"), cell.Borders);
                    row.Cells.Add(cell);
                    b.Cell = cell;
                    int before = b.Text.Length;
                    ReadBlocks(tc, b);
                    if (b.Text.Length == before || b.Text[b.Text.Length - 1] != '\r') b.Mark('\r', _baseFont, _basePara.Clone());
                    b.Add("\a", b.Infos[b.Infos.Count - 1].Font);
                    b.Cell = null;
                }
            }
            if (t.Rows.Count == 0 || t.Rows.Any(r => r.Cells.Count == 0))
            {
                // A table without cells can't stand in the text; Word would repair it away.
                t.Rows.RemoveAll(r => r.Cells.Count == 0);
            }
        }

        private static void ReadPreferred(XElement e, Action<float, WdPreferredWidthType> set)
        {
            if (e == null) return;
            string type = WordFiles.Val(e, "type");
            float.TryParse(WordFiles.Val(e, "w") ?? "0", NumberStyles.Float, Inv.C, out float w);
            if (type == "pct") set(w / 50f, WdPreferredWidthType.wdPreferredWidthPercent);
            else if (type == "dxa") set(w / 20f, WdPreferredWidthType.wdPreferredWidthPoints);
            else set(0f, WdPreferredWidthType.wdPreferredWidthAuto);
        }

        private static void ReadBorders(XElement borders, BorderSet set)
        {
            if (borders == null) return;
            var sides = new Dictionary<string, WdBorderType>
            {
                ["top"] = WdBorderType.wdBorderTop, ["left"] = WdBorderType.wdBorderLeft, ["start"] = WdBorderType.wdBorderLeft,
                ["bottom"] = WdBorderType.wdBorderBottom, ["right"] = WdBorderType.wdBorderRight, ["end"] = WdBorderType.wdBorderRight,
                ["insideH"] = WdBorderType.wdBorderHorizontal, ["insideV"] = WdBorderType.wdBorderVertical, ["between"] = WdBorderType.wdBorderHorizontal,
            };
            foreach (XElement e in borders.Elements())
            {
                if (!sides.TryGetValue(e.Name.LocalName, out WdBorderType side)) continue;
                string val = WordFiles.Val(e) ?? "nil";
                BorderProps bp = set.Get(side);
                bp.Style = val == "nil" || val == "none" ? WdLineStyle.wdLineStyleNone
                    : val == "double" ? WdLineStyle.wdLineStyleDouble
                    : val == "dotted" ? WdLineStyle.wdLineStyleDot
                    : val == "dashed" ? WdLineStyle.wdLineStyleDashLargeGap
                    : WdLineStyle.wdLineStyleSingle;
                if (int.TryParse(WordFiles.Val(e, "sz"), out int eighths))
                {
                    int[] widths = { 2, 4, 6, 8, 12, 18, 24, 36, 48 };
                    bp.Width = (WdLineWidth)widths.OrderBy(x => Math.Abs(x - eighths)).First();
                }
                bp.Color = WordFiles.ColorOf(WordFiles.Val(e, "color"));
            }
        }

        private FontProps Font(XElement rPr, FontProps basis)
        {
            if (rPr == null) return basis;
            return basis.With(f =>
            {
                XElement fonts = rPr.Element(W + "rFonts");
                if (fonts != null)
                {
                    string Theme(string name) => name == null ? null : name.StartsWith("major") ? _majorFont : _minorFont;
                    string ascii = WordFiles.Val(fonts, "ascii") ?? Theme(WordFiles.Val(fonts, "asciiTheme"));
                    string other = WordFiles.Val(fonts, "hAnsi") ?? Theme(WordFiles.Val(fonts, "hAnsiTheme")) ?? ascii;
                    f.Name = ascii ?? f.Name;
                    f.NameOther = other ?? f.NameOther;
                    f.NameBi = WordFiles.Val(fonts, "cs") ?? f.NameBi;
                }
                if (float.TryParse(WordFiles.Val(rPr.Element(W + "sz")), NumberStyles.Float, Inv.C, out float half)) f.Size = half / 2f;
                f.Bold = WordFiles.OnOff(rPr, "b") ?? f.Bold;
                f.Italic = WordFiles.OnOff(rPr, "i") ?? f.Italic;
                f.AllCaps = WordFiles.OnOff(rPr, "caps") ?? f.AllCaps;
                f.SmallCaps = WordFiles.OnOff(rPr, "smallCaps") ?? f.SmallCaps;
                f.StrikeThrough = WordFiles.OnOff(rPr, "strike") ?? f.StrikeThrough;
                f.DoubleStrikeThrough = WordFiles.OnOff(rPr, "dstrike") ?? f.DoubleStrikeThrough;
                f.NoProofing = WordFiles.OnOff(rPr, "noProof") ?? f.NoProofing;
                string u = WordFiles.Val(rPr.Element(W + "u"));
                // Underline kinds other than none, double, words, dotted and thick are read as
                // single here. Word keeps each kind, such as wave or dash.
                if (u != null)
                    f.Underline = u == "none" ? WdUnderline.wdUnderlineNone : u == "double" ? WdUnderline.wdUnderlineDouble
                        : u == "words" ? WdUnderline.wdUnderlineWords : u == "dotted" ? WdUnderline.wdUnderlineDotted
                        : u == "thick" ? WdUnderline.wdUnderlineThick : WdUnderline.wdUnderlineSingle;
                string color = WordFiles.Val(rPr.Element(W + "color"));
                if (color != null) { f.Color = WordFiles.ColorOf(color); f.ColorIndex = Palette.IndexOf(f.Color); }
                string highlight = WordFiles.Val(rPr.Element(W + "highlight"));
                if (highlight != null) f.Highlight = (WdColorIndex)Math.Max(0, Array.IndexOf(WordFiles.Highlights, highlight));
                if (int.TryParse(WordFiles.Val(rPr.Element(W + "w")), out int scaling)) f.Scaling = scaling;
            });
        }

        private ParaProps Para(XElement pPr, ParaProps basis)
        {
            ParaProps p = basis.Clone();
            if (pPr == null) return p;
            string jc = WordFiles.Val(pPr.Element(W + "jc"));
            if (jc != null)
                p.Alignment = jc == "start" ? WdParagraphAlignment.wdAlignParagraphLeft : jc == "end" ? WdParagraphAlignment.wdAlignParagraphRight
                    : (WdParagraphAlignment)Math.Max(0, Array.IndexOf(WordFiles.Alignments, jc));
            XElement ind = pPr.Element(W + "ind");
            if (ind != null)
            {
                p.LeftIndent = WordFiles.Twips(ind, "left", WordFiles.Twips(ind, "start", p.LeftIndent));
                p.RightIndent = WordFiles.Twips(ind, "right", WordFiles.Twips(ind, "end", p.RightIndent));
                if (ind.Attribute(W + "firstLine") != null) p.FirstLineIndent = WordFiles.Twips(ind, "firstLine");
                if (ind.Attribute(W + "hanging") != null) p.FirstLineIndent = -WordFiles.Twips(ind, "hanging");
            }
            XElement spacing = pPr.Element(W + "spacing");
            if (spacing != null)
            {
                p.SpaceBefore = WordFiles.Twips(spacing, "before", p.SpaceBefore);
                p.SpaceAfter = WordFiles.Twips(spacing, "after", p.SpaceAfter);
                string line = WordFiles.Val(spacing, "line"), rule = WordFiles.Val(spacing, "lineRule");
                if (line != null && float.TryParse(line, NumberStyles.Float, Inv.C, out float l))
                {
                    if (rule == "exact") { p.LineSpacingRule = WdLineSpacing.wdLineSpaceExactly; p.LineSpacing = l / 20f; }
                    else if (rule == "atLeast") { p.LineSpacingRule = WdLineSpacing.wdLineSpaceAtLeast; p.LineSpacing = l / 20f; }
                    else
                    {
                        p.LineSpacing = (float)Math.Round(12f * l / 240f, 2);
                        p.LineSpacingRule = l == 240 ? WdLineSpacing.wdLineSpaceSingle : l == 360 ? WdLineSpacing.wdLineSpace1pt5
                            : l == 480 ? WdLineSpacing.wdLineSpaceDouble : WdLineSpacing.wdLineSpaceMultiple;
                    }
                }
            }
            p.KeepWithNext = WordFiles.OnOff(pPr, "keepNext") ?? p.KeepWithNext;
            p.KeepTogether = WordFiles.OnOff(pPr, "keepLines") ?? p.KeepTogether;
            if (pPr.Element(W + "pBdr") is XElement borders)
            {
                p.Borders = new BorderSet();
                ReadBorders(borders, p.Borders);
            }
            if (pPr.Element(W + "tabs") is XElement tabs)
                p.Tabs = tabs.Elements(W + "tab").Where(t => WordFiles.Val(t) != "clear").Select(t => WordFiles.Twips(t, "pos")).ToList();
            return p;
        }

        private SectionData ReadSection(XElement sectPr, SectionData sd)
        {
            PageSetupData ps = sd.Setup;
            XElement size = sectPr.Element(W + "pgSz");
            if (size != null)
            {
                ps.PageWidth = WordFiles.Twips(size, "w", ps.PageWidth);
                ps.PageHeight = WordFiles.Twips(size, "h", ps.PageHeight);
                ps.Orientation = WordFiles.Val(size, "orient") == "landscape" ? WdOrientation.wdOrientLandscape : WdOrientation.wdOrientPortrait;
                ps.MatchPaperSize();
            }
            XElement margins = sectPr.Element(W + "pgMar");
            if (margins != null)
            {
                ps.TopMargin = Math.Abs(WordFiles.Twips(margins, "top", ps.TopMargin));
                ps.BottomMargin = Math.Abs(WordFiles.Twips(margins, "bottom", ps.BottomMargin));
                ps.LeftMargin = WordFiles.Twips(margins, "left", ps.LeftMargin);
                ps.RightMargin = WordFiles.Twips(margins, "right", ps.RightMargin);
                ps.HeaderDistance = WordFiles.Twips(margins, "header", ps.HeaderDistance);
                ps.FooterDistance = WordFiles.Twips(margins, "footer", ps.FooterDistance);
                ps.Gutter = WordFiles.Twips(margins, "gutter", ps.Gutter);
            }
            string type = WordFiles.Val(sectPr.Element(W + "type"));
            if (type != null) ps.SectionStart = (WdSectionStart)Math.Max(0, Array.IndexOf(WordFiles.SectionTypes, type));
            ps.DifferentFirstPageHeaderFooter = WordFiles.OnOff(sectPr, "titlePg") ?? 0;
            string vAlign = WordFiles.Val(sectPr.Element(W + "vAlign"));
            ps.VerticalAlignment = vAlign == "center" ? WdVerticalAlignment.wdAlignVerticalCenter : vAlign == "both" ? WdVerticalAlignment.wdAlignVerticalJustify
                : vAlign == "bottom" ? WdVerticalAlignment.wdAlignVerticalBottom : WdVerticalAlignment.wdAlignVerticalTop;
            XElement numbers = sectPr.Element(W + "pgNumType");
            if (numbers != null)
            {
                string fmt = WordFiles.Val(numbers, "fmt");
                if (fmt != null) sd.NumberStyle = (WdPageNumberStyle)Math.Max(0, Array.IndexOf(WordFiles.NumberFormats, fmt));
                if (int.TryParse(WordFiles.Val(numbers, "start"), out int start)) { sd.RestartNumbering = true; sd.StartingNumber = start; }
            }
            XElement cols = sectPr.Element(W + "cols");
            // This stub ignores the widths in w:col children and gives every column an equal share
            // of the text width. Word keeps unequal column widths when equal widths are turned
            // off.
            if (cols != null && int.TryParse(WordFiles.Val(cols, "num"), out int count) && count > 1)
            {
                float space = WordFiles.Twips(cols, "space", 36f);
                float width = (ps.TextWidth - space * (count - 1)) / count;
                ps.Columns = Enumerable.Range(0, count).Select(i => new TextColumnData { Width = width, SpaceAfter = i < count - 1 ? space : 0f }).ToList();
            }
            else ps.Columns = new List<TextColumnData> { new TextColumnData { Width = ps.TextWidth } };
            foreach (XElement reference in sectPr.Elements().Where(e => e.Name == W + "headerReference" || e.Name == W + "footerReference"))
            {
                bool header = reference.Name.LocalName == "headerReference";
                string kind = WordFiles.Val(reference, "type");
                var index = kind == "first" ? WdHeaderFooterIndex.wdHeaderFooterFirstPage : kind == "even" ? WdHeaderFooterIndex.wdHeaderFooterEvenPages : WdHeaderFooterIndex.wdHeaderFooterPrimary;
                string id = (string)reference.Attribute(WordFiles.R + "id");
                if (id == null || !_rels.TryGetValue(id, out string target)) continue;
                XDocument part = Part("word/" + target.TrimStart('/').Replace("word/", ""));
                if (part == null) continue;
                var story = new Story(_doc, WordHeaderFooter.StoryTypeOf(header, index)) { Owner = sd, HeaderIndex = index };
                var b = new Builder(story);
                ReadBlocks(part.Root, b);
                b.Flush(_doc);
                HeaderFooterData slot = sd.Slot(header, index);
                slot.Story = story;
                slot.LinkToPrevious = false;
            }
            return sd;
        }
    }

    /// <summary>Writes a document as a .docx, and a range's paragraphs as WordprocessingML (WordOpenXML).</summary>
    internal static class DocxWriter
    {
        public const string Namespaces =
            "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
            "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"";

        private static string F(float points, float unit = 20f) => ((int)Math.Round(points * unit)).ToString(Inv.C);
        private static string X(string s) => SecurityElement.Escape(s) ?? "";

        /// <summary>
        /// This stub writes only the document, header and footer parts and their relationships. A
        /// .docx saved by Word also carries styles, settings, fonts and theme parts, so paragraph
        /// styles and list definitions are not kept here.
        /// </summary>
        public static void Write(WordDocument doc, string path)
        {
            var parts = new List<KeyValuePair<string, string>>();
            Story main = doc.State.Main;
            string body = Body(main, 0, main.Length, doc, shapes: false, parts: parts);
            string document = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document " + Namespaces + "><w:body>" + body
                + SectionXml(doc, doc.State.LastSection, parts) + "</w:body></w:document>";
            if (File.Exists(path)) File.Delete(path);
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                void Put(string name, string xml)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
                }
                var types = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>");
                var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                for (int i = 0; i < parts.Count; i++)
                {
                    string name = parts[i].Key;
                    bool header = name.StartsWith("header");
                    types.Append("<Override PartName=\"/word/" + name + "\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml." + (header ? "header" : "footer") + "+xml\"/>");
                    rels.Append("<Relationship Id=\"rIdHF" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/" + (header ? "header" : "footer") + "\" Target=\"" + name + "\"/>");
                    Put("word/" + name, parts[i].Value);
                }
                Put("[Content_Types].xml", types + "</Types>");
                Put("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                Put("word/_rels/document.xml.rels", rels + "</Relationships>");
                Put("word/document.xml", document);
            }
        }

        /// <summary>The paragraphs and tables of [start, end), as w:p and w:tbl elements.</summary>
        public static string Body(Story s, int start, int end, WordDocument doc, bool shapes, List<KeyValuePair<string, string>> parts)
        {
            var sb = new StringBuilder();
            StoryIndex idx = s.Index;
            var done = new HashSet<TableData>();
            foreach (int p in idx.ParasIn(start, end))
            {
                ParaSpan para = idx.Paras[p];
                CellData cell = s.Info[para.Start].Cell ?? (para.Mark >= 0 ? s.Info[para.Mark].Cell : null);
                if (cell != null)
                {
                    if (done.Add(cell.Table)) Table(sb, s, cell.Table, doc, shapes, parts);
                    continue;
                }
                Paragraph(sb, s, para, doc, shapes, parts);
            }
            return sb.ToString();
        }

        private static void Table(StringBuilder sb, Story s, TableData t, WordDocument doc, bool shapes, List<KeyValuePair<string, string>> parts)
        {
            StoryIndex idx = s.Index;
            sb.Append("<w:tbl><w:tblPr>");
            if (t.Title.Length > 0) sb.Append("<w:tblCaption w:val=\"" + X(t.Title) + "\"/>");
            sb.Append(t.PreferredWidthType == WdPreferredWidthType.wdPreferredWidthPercent ? "<w:tblW w:w=\"" + F(t.PreferredWidth, 50f) + "\" w:type=\"pct\"/>"
                : t.PreferredWidthType == WdPreferredWidthType.wdPreferredWidthPoints ? "<w:tblW w:w=\"" + F(t.PreferredWidth) + "\" w:type=\"dxa\"/>" : "<w:tblW w:w=\"0\" w:type=\"auto\"/>");
            if (t.RowAlignment != WdRowAlignment.wdAlignRowLeft) sb.Append("<w:jc w:val=\"" + (t.RowAlignment == WdRowAlignment.wdAlignRowCenter ? "center" : "right") + "\"/>");
            if (t.RowLeftIndent != 0) sb.Append("<w:tblInd w:w=\"" + F(t.RowLeftIndent) + "\" w:type=\"dxa\"/>");
            Borders(sb, "tblBorders", t.Borders, WordBorders.SixSides);
            if (!t.AllowAutoFit) sb.Append("<w:tblLayout w:type=\"fixed\"/>");
            sb.Append("<w:tblCellMar><w:top w:w=\"" + F(t.TopPadding) + "\" w:type=\"dxa\"/><w:left w:w=\"" + F(t.LeftPadding) + "\" w:type=\"dxa\"/><w:bottom w:w=\""
                + F(t.BottomPadding) + "\" w:type=\"dxa\"/><w:right w:w=\"" + F(t.RightPadding) + "\" w:type=\"dxa\"/></w:tblCellMar>");
            sb.Append("</w:tblPr><w:tblGrid>");
            foreach (CellData c in t.Rows.FirstOrDefault()?.Cells ?? new List<CellData>()) sb.Append("<w:gridCol w:w=\"" + F(c.Width) + "\"/>");
            sb.Append("</w:tblGrid>");
            foreach (RowData row in t.Rows)
            {
                sb.Append("<w:tr><w:trPr>");
                if (row.HeadingFormat != 0) sb.Append("<w:tblHeader/>");
                if (row.HeightRule != WdRowHeightRule.wdRowHeightAuto) sb.Append("<w:trHeight w:val=\"" + F(row.Height) + "\" w:hRule=\"" + (row.HeightRule == WdRowHeightRule.wdRowHeightExactly ? "exact" : "atLeast") + "\"/>");
                sb.Append("</w:trPr>");
                foreach (CellData c in row.Cells)
                {
                    sb.Append("<w:tc><w:tcPr><w:tcW w:w=\"" + F(c.Width) + "\" w:type=\"dxa\"/>");
                    Borders(sb, "tcBorders", c.Borders, WordBorders.FourSides);
                    if (c.VerticalAlignment != WdCellVerticalAlignment.wdCellAlignVerticalTop)
                        sb.Append("<w:vAlign w:val=\"" + (c.VerticalAlignment == WdCellVerticalAlignment.wdCellAlignVerticalCenter ? "center" : "bottom") + "\"/>");
                    sb.Append("</w:tcPr>");
                    if (idx.Cells.TryGetValue(c, out Span span))
                        foreach (int p in idx.ParasIn(span.Start, span.End)) Paragraph(sb, s, idx.Paras[p], doc, shapes, parts);
                    else sb.Append("<w:p/>");
                    sb.Append("</w:tc>");
                }
                sb.Append("</w:tr>");
            }
            sb.Append("</w:tbl>");
        }

        private static void Borders(StringBuilder sb, string element, BorderSet set, WdBorderType[] sides)
        {
            var names = new Dictionary<WdBorderType, string>
            {
                [WdBorderType.wdBorderTop] = "top", [WdBorderType.wdBorderLeft] = "left", [WdBorderType.wdBorderBottom] = "bottom",
                [WdBorderType.wdBorderRight] = "right", [WdBorderType.wdBorderHorizontal] = element == "pBdr" ? "between" : "insideH",
                [WdBorderType.wdBorderVertical] = "insideV",
            };
            var present = sides.Where(set.Sides.ContainsKey).ToList();
            if (present.Count == 0) return;
            sb.Append("<w:" + element + ">");
            foreach (WdBorderType side in present)
            {
                BorderProps b = set.Sides[side];
                string style = b.Style == WdLineStyle.wdLineStyleNone ? "nil" : b.Style == WdLineStyle.wdLineStyleDouble ? "double"
                    : b.Style == WdLineStyle.wdLineStyleDot ? "dotted" : b.Style == WdLineStyle.wdLineStyleSingle ? "single" : "dashed";
                sb.Append("<w:" + names[side] + " w:val=\"" + style + "\" w:sz=\"" + (int)b.Width + "\" w:space=\"0\" w:color=\"" + WordFiles.HexOf(b.Color) + "\"/>");
            }
            sb.Append("</w:" + element + ">");
        }

        private static void Paragraph(StringBuilder sb, Story s, ParaSpan para, WordDocument doc, bool shapes, List<KeyValuePair<string, string>> parts)
        {
            ParaProps p = para.Mark >= 0 ? s.Info[para.Mark].Para ?? new ParaProps() : new ParaProps();
            sb.Append("<w:p><w:pPr>");
            if (p.KeepWithNext != 0) sb.Append("<w:keepNext/>");
            if (p.KeepTogether != 0) sb.Append("<w:keepLines/>");
            Borders(sb, "pBdr", p.Borders, WordBorders.FourSides);
            // Each stop is written as a left tab here, whatever it was in the file read, while
            // Word saves each stop's own alignment.
            if (p.Tabs.Count > 0) sb.Append("<w:tabs>" + string.Concat(p.Tabs.Select(t => "<w:tab w:val=\"left\" w:pos=\"" + F(t) + "\"/>")) + "</w:tabs>");
            string line = p.LineSpacingRule == WdLineSpacing.wdLineSpaceExactly ? F(p.LineSpacing) + "\" w:lineRule=\"exact"
                : p.LineSpacingRule == WdLineSpacing.wdLineSpaceAtLeast ? F(p.LineSpacing) + "\" w:lineRule=\"atLeast"
                : ((int)Math.Round(p.LineSpacing / 12f * 240f)).ToString(Inv.C) + "\" w:lineRule=\"auto";
            sb.Append("<w:spacing w:before=\"" + F(p.SpaceBefore) + "\" w:after=\"" + F(p.SpaceAfter) + "\" w:line=\"" + line + "\"/>");
            sb.Append("<w:ind w:left=\"" + F(p.LeftIndent) + "\" w:right=\"" + F(p.RightIndent) + "\" "
                + (p.FirstLineIndent < 0 ? "w:hanging=\"" + F(-p.FirstLineIndent) : "w:firstLine=\"" + F(p.FirstLineIndent)) + "\"/>");
            sb.Append("<w:jc w:val=\"" + WordFiles.Alignments[Math.Max(0, Math.Min(4, (int)p.Alignment))] + "\"/>");
            if (para.Mark >= 0) sb.Append("<w:rPr>" + RunProps(s.Info[para.Mark].Font) + "</w:rPr>");
            if (para.Mark >= 0 && s.Info[para.Mark].Tag is SectionData sd && doc != null) sb.Append(SectionXml(doc, sd, parts));
            sb.Append("</w:pPr>");
            if (shapes && doc != null)
                foreach (ShapeData shape in doc.State.Shapes.Where(x => x.Anchor.Story == s && x.Anchor.start == para.Start))
                    sb.Append(ShapeXml(shape, doc.State.Shapes.IndexOf(shape) + 1));
            int end = para.Mark >= 0 ? para.Mark : para.End;
            for (int i = para.Start; i < end;)
            {
                CharInfo ci = s.Info[i];
                int j = i;
                while (j < end && s.Info[j].Font == ci.Font && s.Info[j].Tag == ci.Tag && s[j] != '\a') j++;
                if (j == i) { i++; continue; }
                string runs = Run(s.Slice(i, j), ci.Font);
                if (ci.Tag is FieldData field) sb.Append("<w:fldSimple w:instr=\" " + X(field.Code) + " \">" + runs + "</w:fldSimple>");
                else sb.Append(runs);
                i = j;
            }
            sb.Append("</w:p>");
        }

        private static string Run(string text, FontProps font)
        {
            var sb = new StringBuilder("<w:r><w:rPr>" + RunProps(font) + "</w:rPr>");
            var plain = new StringBuilder();
            void FlushText()
            {
                if (plain.Length == 0) return;
                sb.Append("<w:t xml:space=\"preserve\">" + X(plain.ToString()) + "</w:t>");
                plain.Clear();
            }
            foreach (char c in text)
            {
                string special = c == '\t' ? "<w:tab/>" : c == '\v' ? "<w:br/>" : c == '\f' ? "<w:br w:type=\"page\"/>" : c == '\u000E' ? "<w:br w:type=\"column\"/>"
                    : c == '\u001F' || c == '\u00AD' ? "<w:softHyphen/>" : c == '\u001E' ? "<w:noBreakHyphen/>" : c == '\u0001' ? "" : null;
                if (special == null) { plain.Append(c); continue; }
                FlushText();
                sb.Append(special);
            }
            FlushText();
            return sb.Append("</w:r>").ToString();
        }

        private static string RunProps(FontProps f)
        {
            var sb = new StringBuilder("<w:rFonts w:ascii=\"" + X(f.Name) + "\" w:hAnsi=\"" + X(f.NameOther) + "\" w:cs=\"" + X(f.NameBi) + "\"/>");
            if (f.Bold != 0) sb.Append("<w:b/>");
            if (f.Italic != 0) sb.Append("<w:i/>");
            if (f.AllCaps != 0) sb.Append("<w:caps/>");
            if (f.SmallCaps != 0) sb.Append("<w:smallCaps/>");
            if (f.StrikeThrough != 0) sb.Append("<w:strike/>");
            if (f.DoubleStrikeThrough != 0) sb.Append("<w:dstrike/>");
            if (f.NoProofing != 0) sb.Append("<w:noProof/>");
            if (f.Color != WdColor.wdColorAutomatic) sb.Append("<w:color w:val=\"" + WordFiles.HexOf(f.Color) + "\"/>");
            if (f.Scaling != 100) sb.Append("<w:w w:val=\"" + f.Scaling + "\"/>");
            sb.Append("<w:sz w:val=\"" + F(f.Size, 2f) + "\"/>");
            if (f.Highlight != WdColorIndex.wdNoHighlight && (int)f.Highlight < WordFiles.Highlights.Length) sb.Append("<w:highlight w:val=\"" + WordFiles.Highlights[(int)f.Highlight] + "\"/>");
            if (f.Underline != WdUnderline.wdUnderlineNone)
                sb.Append("<w:u w:val=\"" + (f.Underline == WdUnderline.wdUnderlineDouble ? "double" : f.Underline == WdUnderline.wdUnderlineWords ? "words"
                    : f.Underline == WdUnderline.wdUnderlineDotted ? "dotted" : f.Underline == WdUnderline.wdUnderlineThick ? "thick" : "single") + "\"/>");
            return sb.ToString();
        }

        /// <summary>An anchor element carrying the shape's name and position (what WordOpenXML readers look for).</summary>
        private static string ShapeXml(ShapeData s, int id)
        {
            string Emu(float pt) => ((long)Math.Round(pt * 12700)).ToString(Inv.C);
            string h = s.RelativeHorizontalPosition.ToString().Replace("wdRelativeHorizontalPosition", "").ToLowerInvariant();
            string v = s.RelativeVerticalPosition.ToString().Replace("wdRelativeVerticalPosition", "").ToLowerInvariant();
            // Every wrap other than none is written as top-and-bottom here, so square wrapping
            // comes out as top-and-bottom. Word writes the shape's own wrap and also its geometry
            // and text inside an a:graphic element.
            return "<w:r><w:drawing><wp:anchor distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" simplePos=\"0\" relativeHeight=\"" + id
                + "\" behindDoc=\"0\" locked=\"" + (s.LockAnchor != 0 ? 1 : 0) + "\" layoutInCell=\"" + (s.LayoutInCell != 0 ? 1 : 0) + "\" allowOverlap=\"1\">"
                + "<wp:simplePos x=\"0\" y=\"0\"/><wp:positionH relativeFrom=\"" + h + "\"><wp:posOffset>" + Emu(s.Left) + "</wp:posOffset></wp:positionH>"
                + "<wp:positionV relativeFrom=\"" + v + "\"><wp:posOffset>" + Emu(s.Top) + "</wp:posOffset></wp:positionV>"
                + "<wp:extent cx=\"" + Emu(s.Width) + "\" cy=\"" + Emu(s.Height) + "\"/>" + (s.Wrap == WdWrapType.wdWrapNone ? "<wp:wrapNone/>" : "<wp:wrapTopAndBottom/>")
                + "<wp:docPr id=\"" + id + "\" name=\"" + X(s.Name) + "\"/></wp:anchor></w:drawing></w:r>";
        }

        private static string SectionXml(WordDocument doc, SectionData sd, List<KeyValuePair<string, string>> parts)
        {
            PageSetupData ps = sd.Setup;
            var sb = new StringBuilder("<w:sectPr>");
            if (parts != null)
            {
                var sections = doc.State.Main.Index.Sections;
                int k = sections.FindIndex(x => x.Key == sd);
                string[] kinds = { "default", "first", "even" };
                for (int header = 1; header >= 0; header--)
                    for (int i = 0; i < 3; i++)
                    {
                        HeaderFooterData slot = header == 1 ? sd.Headers[i] : sd.Footers[i];
                        if (slot.Story == null || (k > 0 && slot.LinkToPrevious)) continue;
                        string name = (header == 1 ? "header" : "footer") + (parts.Count + 1) + ".xml";
                        string root = header == 1 ? "hdr" : "ftr";
                        parts.Add(new KeyValuePair<string, string>(name, "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:" + root + " " + Namespaces + ">"
                            + Body(slot.Story, 0, slot.Story.Length, doc, false, null) + "</w:" + root + ">"));
                        sb.Append("<w:" + (header == 1 ? "headerReference" : "footerReference") + " w:type=\"" + kinds[i] + "\" r:id=\"rIdHF" + parts.Count + "\"/>");
                    }
            }
            sb.Append("<w:type w:val=\"" + WordFiles.SectionTypes[Math.Max(0, Math.Min(4, (int)ps.SectionStart))] + "\"/>");
            sb.Append("<w:pgSz w:w=\"" + F(ps.PageWidth) + "\" w:h=\"" + F(ps.PageHeight) + "\"" + (ps.Orientation == WdOrientation.wdOrientLandscape ? " w:orient=\"landscape\"" : "") + "/>");
            sb.Append("<w:pgMar w:top=\"" + F(ps.TopMargin) + "\" w:right=\"" + F(ps.RightMargin) + "\" w:bottom=\"" + F(ps.BottomMargin) + "\" w:left=\"" + F(ps.LeftMargin)
                + "\" w:header=\"" + F(ps.HeaderDistance) + "\" w:footer=\"" + F(ps.FooterDistance) + "\" w:gutter=\"" + F(ps.Gutter) + "\"/>");
            if (sd.RestartNumbering || sd.NumberStyle != WdPageNumberStyle.wdPageNumberStyleArabic)
                sb.Append("<w:pgNumType w:fmt=\"" + WordFiles.NumberFormats[Math.Max(0, Math.Min(4, (int)sd.NumberStyle))] + "\"" + (sd.RestartNumbering ? " w:start=\"" + sd.StartingNumber + "\"" : "") + "/>");
            if (ps.Columns.Count > 1) sb.Append("<w:cols w:num=\"" + ps.Columns.Count + "\" w:space=\"" + F(ps.Columns[0].SpaceAfter) + "\"/>");
            if (ps.DifferentFirstPageHeaderFooter != 0) sb.Append("<w:titlePg/>");
            return sb.Append("</w:sectPr>").ToString();
        }
    }
}
