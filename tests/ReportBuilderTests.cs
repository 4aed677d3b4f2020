/*
 * Builds PDFs through TelreTra's entry point from XML instructions written to a per-test folder,
 * then reads them back with PdfPig to check text, fonts, colors, paths and image boxes. The
 * instructions place things from the top-left of the page, while PdfPig measures from the
 * bottom-left of a 792-point-high page, which is why so many expected y values appear as 792 minus
 * something. Coordinates given as lp:n are offsets from the cursor that the previous element
 * leaves behind. The later tests call PDFjet's Image, Table, PDF and SimpleDateFormat classes
 * directly and inflate the PNG streams to check decoded samples. Tests cannot run in parallel
 * because Run changes the process-wide current directory and several tests swap Console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PDFjet.NET;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;
using Letter = UglyToad.PdfPig.Content.Letter;
using Page = UglyToad.PdfPig.Content.Page;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the report builder as its users do, through TelreTra's Main in a folder of its own,
    /// and reads the PDF back. The PNG files in data/ hold sample (x * 37 + y * 11 + k * 50) % 256
    /// for channel k of pixel (x, y), with alpha 255 left of x = 4 and 80 from there; their rows
    /// use the five PNG filters in turn.
    /// </summary>
    public class ReportBuilderTests
    {
        /// <summary>
        /// The report folder is a subfolder, so "../outside.png" lands beside it and outside the
        /// folder the builder runs in.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().CreateSubdirectory("report").FullName;

        private int Run(string instructions, params string[] flags)
        {
            File.WriteAllText(Path.Combine(folder, "report.xml"), instructions);
            // The current directory is set so that the relative file names, and the image paths
            // inside the instructions, resolve in this folder.
            Directory.SetCurrentDirectory(folder);
            string[] args = flags.Concat(new[] { "report.xml", "report.pdf" }).ToArray();
            // Main returns an int exit code, which the cast exposes: 0 on success, 1 on usage or
            // instruction errors.
            return (int)typeof(TelreTra.Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private PdfDocument Build(string instructions, params string[] flags)
        {
            // Asserting the exit code first means a failed build fails the test before PdfPig
            // tries to open a missing or stale file.
            Assert.Equal(0, Run(instructions, flags));
            return PdfDocument.Open(Path.Combine(folder, "report.pdf"));
        }

        private void CopyImage(string name, string target)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", name), Path.Combine(folder, target));
        }

        private static Letter First(Page page, string text)
        {
            // The position of the text in the letters joined together is used as a letter index,
            // which holds only while every letter holds one character.
            return page.Letters[String.Concat(page.Letters.Select(l => l.Value)).IndexOf(text)];
        }

        /// <summary>
        /// The image has no path, so nothing is drawn, but it sets the cursor to (150, 120). The
        /// text at lp:10, lp:30 therefore sits at x 160 with its baseline at 120 + 30 = 150 from
        /// the top, which is 642 in PdfPig. The Turkish letters must come back unchanged.
        /// </summary>
        [Fact]
        public void TitleAndTextAtTheirPlaces()
        {
            using PdfDocument pdf = Build("<report><title>Quarterly</title><image x='150' y='120'/>" +
                    "<text x='lp:10' y='lp:30' size='14' font='Helvetica-Bold' color='FF 00 00'>Hello Ğ ş İ ı</text></report>");
            Page page = pdf.GetPage(1);
            Assert.Equal("Quarterly", pdf.Information.Title);
            Assert.Equal("TelreTra", pdf.Information.Author);
            Assert.Equal("Hello Ğ ş İ ı", page.Text);
            Letter h = page.Letters[0];
            Assert.Equal("Helvetica-Bold", h.FontName);
            Assert.Equal(14, h.PointSize, 3);
            Assert.Equal(160, h.Location.X, 3);
            Assert.Equal(792 - 150, h.Location.Y, 3);
            Assert.Equal((1.0, 0.0, 0.0), h.Color.ToRGBValues());
        }

        /// <summary>
        /// The outer box has width 612 − 100 = 512, and its bottom is at 792 − 100 − 200 = 492;
        /// 0x80 is written as 0.502. "In" is offset by the outer box to (60, 792 − 120). The nested
        /// box is placed at its own (300, 400) with bottom 792 − 400 − 50 = 342, and "Nested" is
        /// offset from it. The cursor ends at the outer box's corner: 50 + 512 = 562, and 100 + 200
        /// = 300 from the top, which is 492.
        /// </summary>
        [Fact]
        public void BoxHoldsItsChildrenAndMovesTheCursorToItsCorner()
        {
            using PdfDocument pdf = Build("<report><box x='50' y='100' width='pw:-100' height='200' fill='false' color='FF 80 00'>" +
                    "<text x='10' y='20'>In</text><box x='300' y='400' width='100' height='50'><text x='5' y='15'>Nested</text></box>" +
                    "</box><text x='lp:0' y='lp:0'>Corner</text></report>");
            Page page = pdf.GetPage(1);
            var outer = page.Paths[0];
            Assert.True(outer.IsStroked && !outer.IsFilled);
            Assert.Equal((1.0, 0.502, 0.0), outer.StrokeColor.ToRGBValues());
            var bounds = outer.GetBoundingRectangle().Value;
            Assert.Equal((50, 492, 512, 200), (bounds.Left, bounds.Bottom, bounds.Width, bounds.Height));
            var inner = page.Paths[1];
            Assert.True(inner.IsFilled);
            Assert.Equal((300, 342), (inner.GetBoundingRectangle().Value.Left, inner.GetBoundingRectangle().Value.Bottom));
            Assert.Equal((60, 672), (First(page, "In").Location.X, First(page, "In").Location.Y));
            Assert.Equal((305, 377), (First(page, "Nested").Location.X, First(page, "Nested").Location.Y));
            Assert.Equal((562, 492), (First(page, "Corner").Location.X, First(page, "Corner").Location.Y));
        }

        /// <summary>
        /// The 8×5 sample at scale 2 is drawn 16×10 with its top at 30. The missing image and the
        /// one outside the folder draw nothing and leave the cursor at the drawn image's corner: x
        /// 20 + 16 = 36, y 30 + 10 = 40, which is 752. An image without a path then moves the
        /// cursor to its own (100, 200). The drawn file is kept.
        /// </summary>
        [Fact]
        public void ImageIsFoundInTheWorkingFolderAndDrawnAtItsScale()
        {
            CopyImage("rgba.png", "picture.png");
            CopyImage("rgb.png", "../outside.png");
            using PdfDocument pdf = Build("<report><image x='20' y='30' path='picture.png' scale='2'/>" +
                    "<image x='300' y='300' path='missing.png'/><image x='300' y='300' path='../outside.png'/>" +
                    "<text x='lp:0' y='lp:0'>A</text><image x='100' y='200'/><text x='lp:0' y='lp:0'>B</text></report>");
            Page page = pdf.GetPage(1);
            IPdfImage image = Assert.Single(page.GetImages());
            Assert.Equal((20, 792 - 30 - 10, 16, 10), (image.BoundingBox.Left, image.BoundingBox.Bottom, image.BoundingBox.Width, image.BoundingBox.Height));
            Assert.Equal((36, 752), (First(page, "A").Location.X, First(page, "A").Location.Y));
            Assert.Equal((100, 592), (First(page, "B").Location.X, First(page, "B").Location.Y));
            Assert.True(File.Exists(Path.Combine(folder, "picture.png")));
        }

        /// <summary>
        /// The graph at y 700 does not fit, so page 1 stays empty. On page 2 its title sits 50 from
        /// the top and the image ends at 210 from the top. The used file is deleted, so the second
        /// graph, which names the same file, draws nothing.
        /// </summary>
        [Fact]
        public void GraphThatDoesNotFitStartsANewPageAndIsDeleted()
        {
            CopyImage("graph.png", "graph.png");
            using PdfDocument pdf = Build("<report><graph x='40' y='700' path='graph.png' title='Load'/>" +
                    "<graph x='40' y='100' path='graph.png' title='Again'/></report>");
            Assert.Equal(2, pdf.NumberOfPages);
            Assert.Empty(pdf.GetPage(1).Letters);
            Page page = pdf.GetPage(2);
            Assert.Equal("Load", page.Text);
            Assert.Equal((40, 742), (page.Letters[0].Location.X, page.Letters[0].Location.Y));
            IPdfImage image = Assert.Single(page.GetImages());
            Assert.Equal((40, 792 - 60 - 150), (image.BoundingBox.Left, image.BoundingBox.Bottom));
            Assert.False(File.Exists(Path.Combine(folder, "graph.png")));
        }

        /// <summary>
        /// Two graphs go across each row, which steps 120 to the right; the second row starts 105
        /// lower, at 575. The fifth graph does not fit a third row and starts page 2 with its top
        /// 50 below the page top.
        /// </summary>
        [Fact]
        public void GraphListFillsRowsThenPages()
        {
            string graphs = "";
            for (int i = 0; i < 5; i++)
            {
                CopyImage("graph.png", "g" + i + ".png");
                graphs += "<graph path='g" + i + ".png'/>";
            }
            using PdfDocument pdf = Build("<report><graphlist x='40' y='470' maxacross='2' scale='0.5' spacex='20' spacey='10'>" +
                    graphs + "</graphlist></report>");
            Assert.Equal(2, pdf.NumberOfPages);
            var first = pdf.GetPage(1).GetImages().Select(i => (i.BoundingBox.Left, i.BoundingBox.Top)).ToList();
            Assert.Equal(new[] { (40.0, 792.0 - 470), (160.0, 792.0 - 470), (40.0, 792.0 - 575), (160.0, 792.0 - 575) }, first);
            IPdfImage last = Assert.Single(pdf.GetPage(2).GetImages());
            Assert.Equal((40, 742), (last.BoundingBox.Left, last.BoundingBox.Top));
        }

        /// <summary>
        /// When a graph forces a new page, the graph that follows in the same row is drawn beside
        /// it on page 2 at the same top, not back on page 1.
        /// </summary>
        [Fact]
        public void GraphThatStartsANewPageTakesTheRestOfItsRowThere()
        {
            CopyImage("rgb.png", "small.png");
            CopyImage("graph.png", "g1.png");
            CopyImage("graph.png", "g2.png");
            using PdfDocument pdf = Build("<report><graphlist x='40' y='650'><graph path='small.png'/>" +
                    "<graph path='g1.png'/><graph path='g2.png'/></graphlist></report>");
            Assert.Equal(2, pdf.NumberOfPages);
            var tops = pdf.GetPage(2).GetImages().Select(i => i.BoundingBox.Top).ToList();
            Assert.Equal(new[] { 742.0, 742.0 }, tops);
        }

        /// <summary>
        /// Eighty-one rows cover pages 1 and 2. The header row is bold and starts at 792 − 100 =
        /// 692. The columns span 612 − 80 = 532 points, and the first takes 30% of that, 159.6.
        /// Page 2 continues at (40, 50 from the top). Every cpu row appears once across the two
        /// pages. The table ends its page, so "After", at lp:10, lands 50 + 10 = 60 from the top of
        /// page 3.
        /// </summary>
        [Fact]
        public void TableSpreadsOverPagesAndEndsItsPage()
        {
            StringBuilder rows = new StringBuilder("<row><c>Name</c><c>Value</c><c>Unit</c></row>");
            for (int i = 0; i < 80; i++)
            {
                rows.Append("<row><c>cpu" + i + "</c><c>" + i + "</c><c>%</c></row>");
            }
            using PdfDocument pdf = Build("<report><table x='40' y='100'>" + rows + "</table><text x='lp:0' y='lp:10'>After</text></report>");
            Assert.Equal(3, pdf.NumberOfPages);
            Page page = pdf.GetPage(1);
            Assert.Equal("Helvetica-Bold", First(page, "Name").FontName);
            Assert.Equal("Helvetica", First(page, "cpu0").FontName);
            var header = page.Paths.Take(3).Select(p => p.GetBoundingRectangle().Value).ToList();
            Assert.Equal(692, header[0].Top, 3);
            Assert.Equal((612 - 80) * 0.3, header[0].Width, 3);
            Assert.Equal(532, header.Sum(r => r.Width), 3);
            var next = pdf.GetPage(2).Paths[0].GetBoundingRectangle().Value;
            Assert.Equal((40, 742), (next.Left, next.Top));
            Assert.Equal(80, (page.Text + pdf.GetPage(2).Text).Split("cpu").Length - 1);
            Assert.Equal(792 - 60, First(pdf.GetPage(3), "After").Location.Y, 3);
        }

        /// <summary>
        /// Latin-1 maps every byte to one character, so the raw file can be searched as text.
        /// Without -z the text operator is readable; with -z the content is compressed with
        /// FlateDecode and the literal disappears while the extracted text stays the same.
        /// </summary>
        [Fact]
        public void CompressedReportHasTheSameText()
        {
            string report = "<report><text x='40' y='40'>Hello</text></report>";
            using (PdfDocument plain = Build(report))
            {
                Assert.Equal("Hello", plain.GetPage(1).Text);
            }
            Assert.Contains("(Hello) Tj", File.ReadAllText(Path.Combine(folder, "report.pdf"), Encoding.Latin1));
            using PdfDocument compressed = Build(report, "-z");
            Assert.Equal("Hello", compressed.GetPage(1).Text);
            string raw = File.ReadAllText(Path.Combine(folder, "report.pdf"), Encoding.Latin1);
            Assert.DoesNotContain("(Hello) Tj", raw);
            Assert.Contains("/Filter /FlateDecode", raw);
        }

        /// <summary>
        /// PDFjet is used directly here. Executive portrait is 522×756 points, and the creation
        /// date has the form D: followed by fourteen digits and Z. The first format ends in Z
        /// although its pattern does not name it, and quoting T in the second pattern writes it as
        /// a literal.
        /// </summary>
        [Fact]
        public void ExecutivePageAndCreationDate()
        {
            MemoryStream stream = new MemoryStream();
            PDF pdf = new PDF(stream);
            new PDFjet.NET.Page(pdf, Executive.PORTRAIT);
            pdf.Flush();
            stream.Position = 0;
            using PdfDocument read = PdfDocument.Open(stream);
            Assert.Equal((522, 756), (read.GetPage(1).Width, read.GetPage(1).Height));
            Assert.Matches(@"^D:\d{14}Z$", read.Information.CreationDate);
            DateTime date = new DateTime(2026, 7, 1, 9, 4, 3);
            Assert.Equal("20260701090403Z", new SimpleDateFormat("yyyyMMddHHmmss").Format(date));
            Assert.Equal("2026-07-01T09:04:03", new SimpleDateFormat("yyyy-MM-dd'T'HH:mm:ss").Format(date));
        }

        /// <summary>
        /// An unclosed element, a fill that is not true or false, and a fractional size each make
        /// the build return 1 and print a line starting with "Error: ".
        /// </summary>
        [Theory]
        [InlineData("<report><text>unclosed</report>")]
        [InlineData("<report><box fill='yes'/></report>")]
        [InlineData("<report><text size='10.5'>x</text></report>")]
        public void StartReportsMistakesInTheInstructions(string instructions)
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Assert.Equal(1, Run(instructions));
            Assert.StartsWith("Error: ", output.ToString());
        }

        /// <summary>
        /// An output file name is missing after the instruction file, so Main prints usage and
        /// returns 1.
        /// </summary>
        [Fact]
        public void StartWithTooFewArgumentsPrintsUsage()
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Assert.Equal(1, (int)typeof(TelreTra.Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-z", "report.xml" } }));
            Assert.StartsWith("Usage:", output.ToString());
        }

        /// <summary>
        /// The compressed data holds only the color samples, one or three per pixel across 8×5
        /// pixels, with alpha split into its own stream. For example, pixel (1, 2), channel 1
        /// expects 37 + 22 + 50 = 109. The alpha stream's first row is 255 for x below 4 and 80
        /// from there on.
        /// </summary>
        [Theory]
        [InlineData("rgba.png", 3, true)]
        [InlineData("rgb.png", 3, false)]
        [InlineData("gray.png", 1, false)]
        [InlineData("grayalpha.png", 1, true)]
        public void PngSamplesAreDecodedThroughEveryFilter(string name, int colors, bool hasAlpha)
        {
            Image image = new Image(new PDF(new MemoryStream()), File.OpenRead(Path.Combine(AppContext.BaseDirectory, "data", name)), ImageType.PNG);
            byte[] samples = Inflate(image.data);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 8; x++)
                    for (int k = 0; k < colors; k++)
                        Assert.Equal((x * 37 + y * 11 + k * 50) % 256, samples[(y * 8 + x) * colors + k]);
            Assert.Equal(hasAlpha, image.alpha != null);
            if (hasAlpha)
            {
                Assert.Equal(new byte[] { 255, 255, 255, 255, 80, 80, 80, 80 }, Inflate(image.alpha).Take(8));
            }
        }

        /// <summary>
        /// The indexed color space keeps the palette with highest index 2, so it has three entries.
        /// The data keeps one index per pixel, (x + y) % 3, for the 40 pixels.
        /// </summary>
        [Fact]
        public void PaletteImageKeepsItsIndexesAndColors()
        {
            Image image = new Image(new PDF(new MemoryStream()), File.OpenRead(Path.Combine(AppContext.BaseDirectory, "data", "palette.png")), ImageType.PNG);
            Assert.Equal("[/Indexed /DeviceRGB 2 <FF000000FF000000FF>]", image.colorSpace);
            Assert.Equal(Enumerable.Range(0, 40).Select(i => (byte)((i % 8 + i / 8) % 3)), Inflate(image.data));
        }

        [Fact]
        public void ColumnsFitTheirWidestTextWithTurkishGlyphWidths()
        {
            PDF pdf = new PDF(new MemoryStream());
            Font bold = new Font(pdf, CoreFont.HELVETICA_BOLD);
            bold.SetSize(10);
            Font font = new Font(pdf, CoreFont.HELVETICA);
            font.SetSize(10);
            Table table = new Table(bold, font);
            table.SetData(new List<List<Cell>> {
                new List<Cell> { new Cell(bold, "Ad"), new Cell(bold, "i") },
                new List<Cell> { new Cell(font, "Ğış"), new Cell(font, "ÿ") } });
            table.SetCellPadding(2);
            table.AutoAdjustColumnWidths();
            // Ğış: 778 + 278 + 500 is wider than Ad, 722 + 611 bold; in the last column ÿ is not in
            // the encoding and is written as '?' (556), wider than i, 278 bold.
            Assert.Equal(15.56 + 4, table.GetCellAt(0, 0).width, 6);
            Assert.Equal(5.56 + 4, table.GetCellAt(1, 1).width, 6);
            Assert.Equal(15.56 + 5.56 + 8, table.GetWidth(), 6);
        }

        private static byte[] Inflate(byte[] data)
        {
            MemoryStream inflated = new MemoryStream();
            // ZLibStream reads the zlib header and checksum around the deflate data, which is the
            // form PDFjet's streams are checked in here.
            new ZLibStream(new MemoryStream(data), CompressionMode.Decompress).CopyTo(inflated);
            return inflated.ToArray();
        }
    }
}
