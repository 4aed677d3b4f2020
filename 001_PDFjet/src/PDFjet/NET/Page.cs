using System.Globalization;
using System.Text;

namespace PDFjet.NET
{
    /**
     * A page of the PDF. Positions are measured from its top-left corner with y growing down the
     * page; the elements turn them into PDF's coordinates as they draw.
     */
    public class Page
    {
        public double width;
        public double height;
        internal StringBuilder content = new StringBuilder();

        /// <summary>
        /// The page becomes the PDF's next page.
        /// </summary>
        public Page(PDF pdf, double[] pageSize)
        {
            width = pageSize[0];
            height = pageSize[1];
            pdf.pages.Add(this);
        }

        /// <summary>
        /// Appends an operator to the content stream, after its numeric operands.
        /// </summary>
        internal void Append(string op, params double[] operands)
        {
            foreach (double operand in operands)
            {
                content.Append(operand.ToString("0.###", CultureInfo.InvariantCulture)).Append(' ');
            }
            content.Append(op).Append('\n');
        }
    }
}
