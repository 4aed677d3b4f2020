namespace PDFjet.NET
{
    /**
     * A single line of text. Its position is the left end of the baseline.
     */
    public class TextLine
    {
        private Font font;
        private string text;
        private double x;
        private double y;
        private int[] color = {0, 0, 0};
        private Box box;

        public TextLine(Font font, string text)
        {
            this.font = font;
            this.text = text;
        }

        public void SetPosition(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public void SetColor(int[] color)
        {
            this.color = color;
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
            string encoded = font.Encode(text).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            page.Append("rg", color[0] / 255.0, color[1] / 255.0, color[2] / 255.0);
            page.Append("BT /F" + font.index);
            page.Append("Tf", font.size);
            page.Append("Td", left, page.height - top);
            page.Append("(" + encoded + ") Tj ET");
        }
    }
}
