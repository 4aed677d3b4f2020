/*
 * DrawOn sets the fill or stroke colour from 0-255 components, then appends a rectangle path that
 * is filled or stroked, turning the top-left position into PDF's bottom-up coordinates.
 */
namespace PDFjet.NET
{
    /**
     * A rectangle, outlined or filled, black unless coloured.
     */
    public class Box
    {
        /// <summary>
        /// Internal so that Image and TextLine can offset their positions by the box's corner when
        /// placed in it.
        /// </summary>
        internal double x;
        internal double y;
        private double width;
        private double height;
        private int[] color = {0, 0, 0};
        private bool fill;

        public void SetPosition(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public void SetSize(double width, double height)
        {
            this.width = width;
            this.height = height;
        }

        public void SetFillShape(bool fill)
        {
            this.fill = fill;
        }

        public void SetColor(int[] color)
        {
            this.color = color;
        }

        public void DrawOn(Page page)
        {
            page.Append(fill ? "rg" : "RG", color[0] / 255.0, color[1] / 255.0, color[2] / 255.0);
            // On a 792-high page, y 100 and height 20 put the rectangle's lower-left corner at 792
            // - 100 - 20 = 672.
            page.Append(fill ? "re f" : "re S", x, page.height - y - height, width, height);
        }
    }
}
