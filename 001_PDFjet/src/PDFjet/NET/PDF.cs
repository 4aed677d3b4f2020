/*
 * Collects pages, fonts and images, then Flush serialises them as a PDF 1.4 file in one pass.
 * Objects go out in a fixed order: a font per distinct name, each image after its soft mask, the
 * shared resources, the info dictionary, the page tree, each page followed by its content stream,
 * and the catalog. WriteObject numbers each object by the count of offsets and records where it
 * starts; the cross-reference table and trailer are built from those offsets, and the page tree's
 * kid numbers are computed ahead from this order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PDFjet.NET
{
    /**
     * The PDF document. Its pages, fonts and images are kept until Flush writes the whole
     * document to the stream.
     */
    public class PDF
    {
        internal List<Page> pages = new List<Page>();
        internal List<Image> images = new List<Image>();
        /// <summary>
        /// Distinct base font names; a name's place here is its /F number.
        /// </summary>
        private List<string> fonts = new List<string>();
        private Stream stream;
        private bool compress;
        private string author = "";
        private string title = "";
        /// <summary>
        /// Start of each written object; object n is at index n - 1, so the count is also the last
        /// object's number.
        /// </summary>
        private List<long> offsets = new List<long>();
        private long position;

        public PDF(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// When set, the page content streams are Flate compressed. Images always are.
        /// </summary>
        public void SetCompressor(bool compress)
        {
            this.compress = compress;
        }

        public void SetAuthor(string author)
        {
            this.author = author;
        }

        public void SetTitle(string title)
        {
            this.title = title;
        }

        /// <summary>
        /// Returns the index of the font's resource name /F0, /F1 and so on, shared by every Font
        /// of the same name.
        /// </summary>
        internal int AddFont(string name)
        {
            // A repeated name gets its first index: Helvetica, Helvetica-Bold, Helvetica give 0,
            // 1, 0.
            if (!fonts.Contains(name))
            {
                fonts.Add(name);
            }
            return fonts.IndexOf(name);
        }

        internal static byte[] Deflate(byte[] data)
        {
            MemoryStream deflated = new MemoryStream();
            // The using block must close the ZLibStream before ToArray, or the last compressed
            // bytes and the checksum would be missing.
            using (ZLibStream zlib = new ZLibStream(deflated, CompressionLevel.Optimal))
            {
                zlib.Write(data, 0, data.Length);
            }
            return deflated.ToArray();
        }

        /// <summary>
        /// Writes the document, its pages in the order they were made, then flushes the stream
        /// without closing it.
        /// </summary>
        public void Flush()
        {
            Write("%PDF-1.4\n");

            // The font's byte 128 + i is the glyph CP1254.names[i].
            StringBuilder resources = new StringBuilder("/Font <<");
            // String.Join takes 128 names from index 0, so CP1254.names must hold at least 128.
            string differences = String.Join(" ", CP1254.names, 0, 128);
            foreach (string font in fonts)
            {
                int number = WriteObject("/Type /Font /Subtype /Type1 /BaseFont /" + font + " /Encoding << /Type /Encoding " +
                        "/BaseEncoding /WinAnsiEncoding /Differences [128 " + differences + "] >>", null);
                resources.Append(" /F" + fonts.IndexOf(font) + " " + number + " 0 R");
            }

            resources.Append(" >> /XObject <<");
            foreach (Image image in images)
            {
                string mask = "";
                if (image.alpha != null)
                {
                    // The mask is written first as its own gray image so that its object number is
                    // known for /SMask.
                    mask = " /SMask " + WriteObject(ImageDictionary(image, "/DeviceGray"), image.alpha) + " 0 R";
                }
                int number = WriteObject(ImageDictionary(image, image.colorSpace) + mask, image.data);
                resources.Append(" /Im" + image.index + " " + number + " 0 R");
            }
            int resourcesNumber = WriteObject(resources.Append(" >>").ToString(), null);

            string creationDate = new SimpleDateFormat("yyyyMMddHHmmss").Format(DateTime.UtcNow);
            int infoNumber = WriteObject("/Title " + TextString(title) + " /Author " + TextString(author) +
                    " /CreationDate (D:" + creationDate + ")", null);

            // The page tree comes next, then each page followed by its content stream.
            int pagesNumber = offsets.Count + 1;
            // Page i will be object pagesNumber + 1 + 2i with its content next: with the tree as
            // object 7, pages are 8, 10, 12 and contents 9, 11, 13.
            StringBuilder kids = new StringBuilder();
            for (int i = 0; i < pages.Count; i++)
            {
                kids.Append((pagesNumber + 1 + 2 * i) + " 0 R ");
            }
            WriteObject("/Type /Pages /Kids [" + kids + "] /Count " + pages.Count, null);
            foreach (Page page in pages)
            {
                // Latin1 turns each char below 256 into that one byte, keeping Font.Encode's codes
                // 128 to 255 intact.
                byte[] content = Encoding.Latin1.GetBytes(page.content.ToString());
                // Before the page is written the count is n, so the page becomes n + 1 and its
                // content n + 2.
                WriteObject("/Type /Page /Parent " + pagesNumber + " 0 R /MediaBox [0 0 " + Number(page.width) + " " + Number(page.height) +
                        "] /Resources " + resourcesNumber + " 0 R /Contents " + (offsets.Count + 2) + " 0 R", null);
                WriteObject(compress ? "/Filter /FlateDecode" : "", compress ? Deflate(content) : content);
            }
            int catalogNumber = WriteObject("/Type /Catalog /Pages " + pagesNumber + " 0 R", null);

            long xref = position;
            // Entry 0 is the free head of the list, so Size is the object count plus one.
            Write("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets)
            {
                // D10 pads to ten digits, 1234 giving 0000001234, so each entry is the 20 bytes
                // the format requires.
                Write(offset.ToString("D10") + " 00000 n \n");
            }
            Write("trailer\n<< /Size " + (offsets.Count + 1) + " /Root " + catalogNumber + " 0 R /Info " + infoNumber +
                    " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            stream.Flush();
        }

        private static string ImageDictionary(Image image, string colorSpace)
        {
            return "/Type /XObject /Subtype /Image /Width " + image.pixelsWide + " /Height " + image.pixelsHigh +
                    " /ColorSpace " + colorSpace + " /BitsPerComponent 8 /Filter /FlateDecode";
        }

        private static string TextString(string text)
        {
            // A UTF-16BE hex string after the FEFF byte-order mark: "Ab" gives <FEFF00410062>.
            return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text)) + ">";
        }

        private static string Number(double value)
        {
            // At most three decimals with a dot in any culture: 612.5 stays 612.5 and 1/3 gives
            // 0.333.
            return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the next object, a dictionary and, when data is given, its stream, and returns
        /// the object's number.
        /// </summary>
        private int WriteObject(string dictionary, byte[] data)
        {
            offsets.Add(position);
            Write(offsets.Count + " 0 obj\n<< " + dictionary);
            if (data != null)
            {
                Write(" /Length " + data.Length + " >>\nstream\n");
                Write(data);
                Write("\nendstream");
            }
            else
            {
                Write(" >>");
            }
            Write("\nendobj\n");
            return offsets.Count;
        }

        private void Write(string text)
        {
            Write(Encoding.Latin1.GetBytes(text));
        }

        private void Write(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            position += bytes.Length;
        }
    }
}
