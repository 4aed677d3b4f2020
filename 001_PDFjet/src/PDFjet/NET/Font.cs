using System;
using System.Text;

namespace PDFjet.NET
{
    /**
     * A standard PDF font at a given size. Text is written one byte a character: ASCII as it is,
     * and the characters of the CP1254 tables as byte 128 + their index there.
     */
    public class Font
    {
        internal int index;
        internal double size = 12.0;
        private int[] widths;

        public Font(PDF pdf, string name)
        {
            index = pdf.AddFont(name);
            widths = (name == CoreFont.HELVETICA_BOLD) ? CoreFont.HELVETICA_BOLD_WIDTHS : CoreFont.HELVETICA_WIDTHS;
        }

        public void SetSize(double fontSize)
        {
            size = fontSize;
        }

        /// <summary>
        /// Turns the text into the font's single-byte encoding. A character that the encoding does
        /// not hold becomes '?'.
        /// </summary>
        internal string Encode(string text)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (char c in text)
            {
                int i = Array.IndexOf(CP1254.codes, (int)c);
                encoded.Append(c < 128 ? c : (i >= 0 && i < 128) ? (char)(128 + i) : '?');
            }
            return encoded.ToString();
        }

        internal double StringWidth(string text)
        {
            double width = 0.0;
            foreach (char c in Encode(text))
            {
                if (c >= 32)
                {
                    width += widths[c - 32];
                }
            }
            return width * size / 1000.0;
        }
    }
}
