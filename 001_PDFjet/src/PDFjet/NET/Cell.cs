namespace PDFjet.NET
{
    /**
     * A table cell: its text, the font it is written in, and the colour of its border.
     */
    public class Cell
    {
        public double width;
        internal Font font;
        internal string text;
        internal int[] penColor = {0, 0, 0};

        public Cell(Font font, string text)
        {
            this.font = font;
            this.text = text;
        }

        public void SetPenColor(int[] color)
        {
            penColor = color;
        }
    }
}
