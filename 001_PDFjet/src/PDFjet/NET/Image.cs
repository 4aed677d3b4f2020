/*
 * Decodes a PNG stream into what a PDF image XObject needs and registers the image with the PDF.
 * The constructor gathers IHDR, PLTE and IDAT chunks, inflates the joined IDAT data, undoes each
 * row's filter, splits alpha samples into their own deflated array, and deflates the pixels again.
 * PDF.Flush later writes data, alpha and colorSpace under the name /Im plus index, and DrawOn only
 * places that name on a page.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace PDFjet.NET
{
    /**
     * A PNG image of 8 bits a sample, in any colour type. Its alpha channel, if it has one,
     * becomes a soft mask. A pixel is a point, times the scale.
     */
    public class Image
    {
        internal int index;
        internal int pixelsWide;
        internal int pixelsHigh;
        internal string colorSpace;
        internal byte[] data;
        /// <summary>
        /// Stays null for colour types 0, 2 and 3; PDF.Flush writes an /SMask only when it is set.
        /// </summary>
        internal byte[] alpha;
        private double scale = 1.0;
        private double x;
        private double y;
        private Box box;

        public Image(PDF pdf, Stream stream, ImageType imageType)
        {
            MemoryStream compressed = new MemoryStream();
            byte[] palette = null;
            int colorType = 0;
            BinaryReader reader = new BinaryReader(stream);
            reader.ReadBytes(8);
            while (true)
            {
                // A chunk ends with a 4-byte CRC, which is read and dropped.
                byte[] length = reader.ReadBytes(4);
                string chunk = new string(reader.ReadChars(4));
                // The length is big-endian: bytes 00 00 00 0D give 13, the size of IHDR.
                byte[] chunkData = reader.ReadBytes((length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]);
                reader.ReadBytes(4);
                if (chunk == "IHDR")
                {
                    pixelsWide = (chunkData[0] << 24) | (chunkData[1] << 16) | (chunkData[2] << 8) | chunkData[3];
                    pixelsHigh = (chunkData[4] << 24) | (chunkData[5] << 16) | (chunkData[6] << 8) | chunkData[7];
                    // Byte 9 is the colour type: 0 gray, 2 RGB, 3 palette, 4 gray with alpha, 6
                    // RGB with alpha.
                    colorType = chunkData[9];
                }
                else if (chunk == "PLTE")
                {
                    palette = chunkData;
                }
                else if (chunk == "IDAT")
                {
                    compressed.Write(chunkData, 0, chunkData.Length);
                }
                else if (chunk == "IEND")
                {
                    break;
                }
            }
            stream.Close();

            // Gray, RGB and palette images have 1, 3 and 1 samples a pixel; gray and RGB with
            // alpha have one more.
            int channels = (colorType == 2) ? 3 : (colorType == 4) ? 2 : (colorType == 6) ? 4 : 1;
            // The inflated data holds one filter byte before each row, so a 10-pixel RGBA row has
            // stride 40 and takes 41 bytes.
            int stride = pixelsWide * channels;
            MemoryStream filtered = new MemoryStream();
            compressed.Position = 0;
            new ZLibStream(compressed, CompressionMode.Decompress).CopyTo(filtered);
            byte[] rows = filtered.ToArray();
            byte[] pixels = new byte[stride * pixelsHigh];
            for (int row = 0; row < pixelsHigh; row++)
            {
                // Each row starts with its filter type; the predictors use the bytes to the left,
                // above and above-left of the one being decoded.
                int filter = rows[row * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int at = row * stride + i;
                    // Neighbours outside the image count as 0: a in a row's first pixel, b and c
                    // in the first row.
                    int a = (i >= channels) ? pixels[at - channels] : 0;
                    int b = (row > 0) ? pixels[at - stride] : 0;
                    int c = (i >= channels && row > 0) ? pixels[at - stride - channels] : 0;
                    // Paeth distances from p = a + b - c to a, b and c, written without p; ties go
                    // to a, then b.
                    int pa = Math.Abs(b - c);
                    int pb = Math.Abs(a - c);
                    int pc = Math.Abs(a + b - 2 * c);
                    int predictor = (filter == 1) ? a : (filter == 2) ? b : (filter == 3) ? (a + b) / 2 :
                            (filter == 4) ? ((pa <= pb && pa <= pc) ? a : (pb <= pc) ? b : c) : 0;
                    // The byte cast keeps the sum modulo 256: a raw 200 with predictor 100 gives
                    // 44.
                    pixels[at] = (byte)(rows[row * (stride + 1) + 1 + i] + predictor);
                }
            }

            if (colorType == 4 || colorType == 6)
            {
                byte[] color = new byte[pixelsWide * pixelsHigh * (channels - 1)];
                byte[] mask = new byte[pixelsWide * pixelsHigh];
                for (int i = 0, j = 0; i < mask.Length; i++)
                {
                    for (int k = 0; k < channels - 1; k++)
                    {
                        color[j++] = pixels[i * channels + k];
                    }
                    mask[i] = pixels[i * channels + channels - 1];
                }
                pixels = color;
                alpha = PDF.Deflate(mask);
            }

            colorSpace = (colorType == 2 || colorType == 6) ? "/DeviceRGB" : "/DeviceGray";
            if (colorType == 3)
            {
                // The high value is the last palette index: a 16-entry palette of 48 bytes gives
                // 15.
                colorSpace = "[/Indexed /DeviceRGB " + (palette.Length / 3 - 1) + " <" + Convert.ToHexString(palette) + ">]";
            }
            data = PDF.Deflate(pixels);
            index = pdf.images.Count;
            pdf.images.Add(this);
        }

        public void ScaleBy(double factor)
        {
            scale *= factor;
        }

        public double GetWidth()
        {
            return pixelsWide * scale;
        }

        public double GetHeight()
        {
            return pixelsHigh * scale;
        }

        public void SetPosition(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// The position is then measured from the box's top-left corner.
        /// </summary>
        public void PlaceIn(Box box)
        {
            this.box = box;
        }

        public void DrawOn(Page page)
        {
            double left = (box == null) ? x : box.x + x;
            double top = (box == null) ? y : box.y + y;
            // q and Q save and restore the graphics state, so the cm matrix does not reach later
            // drawing.
            page.Append("q");
            // The matrix stretches the unit square to the image's size at its lower-left corner:
            // an image 100 high at top 50 on a 792-high page sits at y 642.
            page.Append("cm", GetWidth(), 0, 0, GetHeight(), left, page.height - top - GetHeight());
            page.Append("/Im" + index + " Do Q");
        }
    }
}
