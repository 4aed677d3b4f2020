using System;
using System.Collections.Generic;

namespace PDFjet.NET
{
    /**
     * A table drawn row by row from its position down. A table too long for the page is drawn
     * over several calls of DrawOn, each on its own page, while HasMoreData is true.
     */
    public class Table
    {
        private const double bottomMargin = 50.0;
        private List<List<Cell>> data = new List<List<Cell>>();
        private double x;
        private double y;
        private double padding;
        private int rowsDrawn;

        /// <summary>
        /// The cells carry their own fonts.
        /// </summary>
        public Table(Font headerFont, Font font)
        {
        }

        public void SetData(List<List<Cell>> data)
        {
            this.data = data;
            rowsDrawn = 0;
        }

        public void SetCellPadding(double padding)
        {
            this.padding = padding;
        }

        public void SetPosition(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Makes each column as wide as its widest text plus the padding on both sides.
        /// </summary>
        public void AutoAdjustColumnWidths()
        {
            List<double> widths = new List<double>();
            foreach (List<Cell> row in data)
            {
                for (int i = 0; i < row.Count; i++)
                {
                    double width = row[i].font.StringWidth(row[i].text) + 2 * padding;
                    if (i == widths.Count)
                    {
                        widths.Add(width);
                    }
                    widths[i] = Math.Max(widths[i], width);
                }
            }

            for (int i = 0; i < widths.Count; i++)
            {
                SetColumnWidth(i, widths[i]);
            }
        }

        public void SetColumnWidth(int column, double width)
        {
            foreach (List<Cell> row in data)
            {
                if (column < row.Count)
                {
                    row[column].width = width;
                }
            }
        }

        /// <summary>
        /// The widths of the first row added.
        /// </summary>
        public double GetWidth()
        {
            double width = 0.0;
            if (data.Count > 0)
            {
                foreach (Cell cell in data[0])
                {
                    width += cell.width;
                }
            }
            return width;
        }

        public Cell GetCellAt(int row, int column)
        {
            return data[row][column];
        }

        public bool HasMoreData()
        {
            return rowsDrawn < data.Count;
        }

        /// <summary>
        /// Draws the rows not drawn yet until the next one would cross the bottom margin, and
        /// returns the bottom-right corner of what was drawn.
        /// </summary>
        public Point DrawOn(Page page)
        {
            double top = y;
            while (rowsDrawn < data.Count)
            {
                // A row is as high as its largest font, from Helvetica's ascender (718) to its
                // descender (-207), plus the padding above and below.
                List<Cell> row = data[rowsDrawn];
                double height = 2 * padding;
                foreach (Cell cell in row)
                {
                    height = Math.Max(height, cell.font.size * 0.925 + 2 * padding);
                }

                if (top + height > page.height - bottomMargin)
                {
                    break;
                }

                double left = x;
                foreach (Cell cell in row)
                {
                    Box border = new Box();
                    border.SetPosition(left, top);
                    border.SetSize(cell.width, height);
                    border.SetColor(cell.penColor);
                    border.DrawOn(page);

                    TextLine text = new TextLine(cell.font, cell.text);
                    text.SetPosition(left + padding, top + padding + cell.font.size * 0.718);
                    text.DrawOn(page);
                    left += cell.width;
                }

                top += height;
                rowsDrawn++;
            }
            return new Point(x + GetWidth(), top);
        }
    }
}
