using System;
using System.IO;

using PDFjet.NET;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;

namespace TelreTra
{
    /// <summary>
    /// Define a report or data output builder utilizing the PDFjet.net library
    /// to help generate PDF data straight from the TelreTra's output pipeline.
    /// PDF generation is useful because it can be used to generate images
    /// for charting and other graphs that are not easily supported
    /// in pure html and javascript.  A key benefit of this type of output generation
    /// is that it allows the majority of the data generation to be performed in the
    /// TelreTra environment itself and simply converted for display in the browser - this
    /// saves data pulling work and increaseds the efficiencies considerably.
    /// 
    /// </summary>
    internal class ReportBuilder : IDisposable
    {
        /// <summary>
        /// Each builder renders one instruction string into the PDF attached to the stream it was
        /// given.
        /// </summary>
        private string pdfInstructions;
        private BufferedStream stream;
        private PDF pdf;
        /// <summary>
        /// While set, new text, images and graphs are placed in this box rather than directly on
        /// the page. addBox sets it only while its children are expanded.
        /// </summary>
        private Box currentBox;
        /// <summary>
        /// This is a shared cursor. Most elements move it to their far edge, and "lp:" coordinates
        /// are offsets from it, so the order of elements in the XML changes the layout.
        /// </summary>
        private Point lastPoint = new Point(0.0, 0.0);

        /// <summary>
        /// Hidden default constructor.
        /// </summary>
        private ReportBuilder()
        {
        }
        
        /// <summary>
        /// Constructor that builds the ReportBuilder.
        /// </summary>
        /// <param name="bStream">The Buffered stream to push the data onto.</param>
        /// <param name="useZLib">Determines whether to compress the data pushed into the pipe.</param>
        /// <param name="pdfInstructions">XML instructions for the output to be built</param>
        public ReportBuilder(BufferedStream bStream, bool useZLib, string pdfInstructions)
        {
            // Nothing here closes the stream; Dispose only flushes it, so the caller keeps
            // ownership.
            pdf = new PDF(bStream);
            if (useZLib)
            {
                pdf.SetCompressor(true);
            }

            pdf.SetAuthor("TelreTra");
            this.stream = bStream;
            this.pdfInstructions = pdfInstructions;
        }

        /// <summary>
        /// Cleans up the data stream by flushing the data out of the pipe.
        /// </summary>
        public void Dispose()
        {
            if (pdf != null)
            {
                // The PDF is flushed first so its buffered output reaches the stream before that
                // stream is flushed.
                pdf.Flush();
            }

            if (stream != null)
            {
                stream.Flush();
            }
        }

        /// <summary>
        /// Builds the actual guts of the PDF output based on the XML report instructions given.
        /// </summary>
        public void Build()
        {
            Page page = new Page(pdf, PDFjet.NET.Letter.PORTRAIT);
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities named in the instructions are not
            // fetched while loading.
            doc.XmlResolver = null;
            // Malformed XML throws here before any instruction is drawn. Only children of the
            // document's first node are expanded, so the instruction root must come first, with no
            // declaration or comment ahead of it.
            doc.LoadXml(pdfInstructions);

            //Start builder
            expandNodes(ref page, doc.FirstChild);
        }

        /// <summary>
        /// Expand the nodes given for interpretation.
        /// </summary>
        /// <param name="page">The current page being worked on by the builder</param>
        /// <param name="parent">The parent XML node.</param>
        private void expandNodes(ref Page page, XmlNode parent)
        {
            if (parent == null)
            {
                return;
            }

            // The page is passed by ref so that a page started by one instruction becomes the page
            // for every later sibling.
            foreach (XmlNode node in parent.ChildNodes)
            {
                expandInstruction(ref page, node);
            }
        }

        /// <summary>
        /// Expand the individual instructions for the reports constructed by the
        /// TelreTra templates.
        /// </summary>
        /// <param name="page">The current page.</param>
        /// <param name="node">The current node</param>
        private void expandInstruction(ref Page page, XmlNode node)
        {
            // Names match case-sensitively. An unrecognised element is skipped together with
            // everything nested inside it.
            switch (node.Name)
            {
                    //Instructions
                case "title":
                    // This sets document metadata only; nothing is drawn.
                    pdf.SetTitle(node.InnerText);
                    break;
                case "image":
                    // Images and text take the page by value and never start a new page.
                    addImage(page, node);
                    break;
                case "text":
                    addText(page, node);
                    break;
                case "table":
                    addTable(ref page, node);
                    break;
                case "box":
                    addBox(ref page, node);
                    break;
                case "graphlist":
                    addGraphList(ref page, node);
                    break;
                case "graph":
                    addGraph(ref page, node);
                    break;
                default:
                    //unrecognized instruction.
                    break;
            }
        }

        /// <summary>
        /// Add an already created graph to the output.
        /// </summary>
        /// <param name="page">The current page</param>
        /// <param name="node">The current node</param>
        private void addGraph(ref Page page, XmlNode node)
        {
            double x = 0;
            double y = 0;

            double lastX;
            double lastY;

            double scale = 1;
            string font = CoreFont.HELVETICA;
            int fontSize = 10;

            //Xml data
            getXYPosition(node, out x, out y);
            getFont(node, out font, out fontSize);
            if (node.Attributes["scale"] != null && !string.IsNullOrEmpty(node.Attributes["scale"].Value))
            {
                // The scale multiplies both dimensions, so 0.5 halves the image.
                scale = double.Parse(node.Attributes["scale"].Value);
            }

            // The cursor moves only when the graph was drawn. A missing or unresolved path leaves
            // it where it was.
            if (addGraph(ref page, node, x, y, scale, font, fontSize, out lastX, out lastY))
            {
                lastPoint.SetX(lastX);
                lastPoint.SetY(lastY);
            }
        }

        /// <summary>
        /// Add a graph to the output.
        /// </summary>
        /// <param name="page">The current page.</param>
        /// <param name="node">the current node.</param>
        /// <param name="x">The x position on the page</param>
        /// <param name="y">The y position on the page</param>
        /// <param name="scale">A floating point scale for image resizing.</param>
        /// <param name="fontName">The name of the given font</param>
        /// <param name="fontSize">The size of the given font in points</param>
        /// <param name="lastX">The last x position drawn on the page</param>
        /// <param name="lastY">The last y position drawn on the page</param>
        /// <returns>A boolean indicating whether an image could be drawn</returns>
        private bool addGraph(ref Page page, XmlNode node, double x, double y, double scale, string fontName, int fontSize, out double lastX, out double lastY)
        {
            string path = null;
            string title = null;

            //Get the full paths.
            string root = Directory.GetCurrentDirectory();
            string fullPath = null;

            //Data
            if (node.Attributes["path"] != null && !string.IsNullOrEmpty(node.Attributes["path"].Value))
            {
                path = node.Attributes["path"].Value;
            }

            //Error checking.
            if (string.IsNullOrEmpty(path))
            {
                // The input position is reported back, so a caller that advances from lastX moves
                // by its own spacing only.
                lastX = x;
                lastY = y;
                return false;
            }

            //Build the path.
            fullPath = Path.Combine(root, path);
            // The path is tried under the working directory, then under the WebConsole html
            // folder. Each candidate must resolve inside the folder it was joined to, so a path
            // that climbs out with ".." is rejected.
            if (!isWithinFolder(root, fullPath) || !File.Exists(fullPath))
            {
                //Try the WebConsole folder
                string webFolder = Path.Combine(root, "..\\..\\..\\WebConsole\\html");
                fullPath = Path.Combine(webFolder, path);
                if (!isWithinFolder(webFolder, fullPath) || !File.Exists(fullPath))
                {
                    lastX = x;
                    lastY = y;
                    return false;
                }
            }
            
            //Build the image
            Image img;
            using (FileStream imageStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
            {
                img = new Image(pdf, imageStream, ImageType.PNG);
            }
            // Scaling comes before the page-break test so the test uses the scaled height. y grows
            // down the page, so page.height - y is the room left below. A graph that does not fit
            // starts a new page at y = 50.
            img.ScaleBy(scale);

            //Add new page if necessary
            if ((page.height - y) < img.GetHeight())
            {
                page = new Page(pdf, Letter.PORTRAIT);
                lastPoint.SetY(50);
                y = 50;
            }
                
            //Get title
            if (node.Attributes["title"] != null && !string.IsNullOrEmpty(node.Attributes["title"].Value))
            {
                title = node.Attributes["title"].Value;
            }

            //Check for title
            if (!string.IsNullOrEmpty(title))
            {
                //Add the title
                Font fontTitle = new Font(pdf, fontName);
                fontTitle.SetSize(fontSize);
                TextLine textLine = new TextLine(fontTitle, title);
                textLine.SetPosition(x, y);
                if (currentBox != null)
                {
                    textLine.PlaceIn(currentBox);
                }

                textLine.DrawOn(page);
                // The image sits 10 units below the title's position.
                y += 10;
            }

            //Position image
            img.SetPosition(x, y);
            if (currentBox != null)
            {
                img.PlaceIn(currentBox);
            }

            // After drawing, lastY is the image bottom plus 20 and lastX is its right edge. Graph
            // lists space the next slot from these values.
            img.DrawOn(page);

            //Set last x and y values.
            lastY = y + img.GetHeight() + 20;
            lastX = x + img.GetWidth();

            //delete the image file at the path it was found
            File.Delete(fullPath);

            // The file was deleted just above, so a later graph naming the same path finds nothing
            // and returns false.
            return true;
        }

        /// <summary>
        /// Determines whether the given path resolves to a location inside the given folder.
        /// </summary>
        /// <param name="folder">The base folder.</param>
        /// <param name="candidate">The path to check.</param>
        /// <returns>True if the path lies within the folder.</returns>
        private static bool isWithinFolder(string folder, string candidate)
        {
            // Both paths are made absolute, which collapses "..": root C:\r with "..\x" becomes
            // C:\x and fails the test.
            string basePath = Path.GetFullPath(folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator stops a sibling folder such as C:\r2 from matching C:\r
                // as a prefix.
                basePath += Path.DirectorySeparatorChar;
            }

            string full = Path.GetFullPath(candidate);
            // Case is ignored, as Windows paths are.
            return full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the spacing on the page between graphs - XML attributes
        /// from the template determine X and Y spacing on the page.
        /// </summary>
        /// <param name="node">The current node.</param>
        /// <param name="spaceX">The spacing in the X direction.</param>
        /// <param name="spaceY">The spacing in the Y direction.</param>
        private void getSpacing(XmlNode node, out double spaceX, out double spaceY)
        {
            spaceX = 10;
            spaceY = 10;
            if (node.Attributes["spacex"] != null && !string.IsNullOrEmpty(node.Attributes["spacex"].Value))
            {
                spaceX = double.Parse(node.Attributes["spacex"].Value);
            }

            if (node.Attributes["spacey"] != null && !string.IsNullOrEmpty(node.Attributes["spacey"].Value))
            {
                spaceY = double.Parse(node.Attributes["spacey"].Value);
            }
        }

        /// <summary>
        /// Add a graph list to the given page.  A graph list is akin to a "gallery" of images that
        /// are grouped together on a page and can wrap onto a new page.
        /// </summary>
        /// <param name="page">The current page.</param>
        /// <param name="node">The current node.</param>
        private void addGraphList(ref Page page, XmlNode node)
        {
            double x = 0;
            double y = 0;

            double lastX;
            double lastY = 0;

            double xS;
            double yS;
            double scale = 1;

            string font = CoreFont.HELVETICA;
            int fontSize = 10;

            int current = 0;
            int maxAcross = 3;
            
            double spaceX = 10;
            double spaceY = 10;

            //Xml Data
            getXYPosition(node, out x, out y);
            getFont(node, out font, out fontSize);
            getSpacing(node, out spaceX, out spaceY);

            if (node.Attributes["scale"] != null && !string.IsNullOrEmpty(node.Attributes["scale"].Value))
            {
                scale = double.Parse(node.Attributes["scale"].Value);
            }

            if(node.Attributes["maxacross"] != null && !string.IsNullOrEmpty(node.Attributes["maxacross"].Value))
            {
                maxAcross = int.Parse(node.Attributes["maxacross"].Value);
            }

            //Data checks
            if (node.ChildNodes == null || node.ChildNodes.Count == 0)
                return;

            xS = x;
            yS = y;

            for (int i = 0; i < node.ChildNodes.Count; i++)
            {
                //Just Graphs
                if (string.Compare(node.ChildNodes[i].Name, "graph", true) == 0)
                {
                    // After maxAcross graphs the row wraps: x returns to the list's start, and the
                    // next row begins spaceY below the most recently drawn graph. A maxacross of 0
                    // or less wraps before every graph.
                    if (current >= maxAcross)
                    {
                        xS = x;
                        yS = lastY + spaceY;
                        current = 0;

                        //add new page.
                        if ((page.height - yS) < (125))
                        {
                            // A new page starts when less than 125 units remain below the new row.
                            page = new Page(pdf, PDFjet.NET.Letter.PORTRAIT);
                            lastPoint.SetY(50);
                            yS = 50;
                        }
                    }

                    // A graph that is not found still takes a slot in the row. It reports its
                    // input position back, so x shifts by spaceX alone.
                    Page rowPage = page;
                    addGraph(ref page, node.ChildNodes[i], xS, yS, scale, font, fontSize, out lastX, out lastY);

                    // A graph that started a new page at y = 50 takes the rest of its row there.
                    if (page != rowPage)
                    {
                        yS = 50;
                    }

                    //Move to the right
                    current++;
                    xS = lastX + spaceX;
                }
            }

            // If no child was a graph, lastY is still 0, so the cursor ends at y = spaceY.
            if (yS != (lastY + spaceY))
            {
                yS = lastY + spaceY;
            }

            //last point
            lastPoint.SetX(xS);
            lastPoint.SetY(yS);
        }

        /// <summary>
        /// Add a table to the PDF output
        /// </summary>
        /// <param name="page">The current page.</param>
        /// <param name="node">The current node.</param>
        private void addTable(ref Page page, XmlNode node)
        {
            List<List<Cell>> data;
            Table table;
            Font headerFont;
            Font font;

            double x = 0;
            double y = 0;

            getXYPosition(node, out x, out y);
            // The table spans the page less x on both sides: x = 40 on a 612-wide page gives 532.
            double width = page.width - (x * 2);
            
            //Prepare the table output.
            headerFont = new Font(pdf, CoreFont.HELVETICA_BOLD);
            headerFont.SetSize(7.0);

            font = new Font(pdf, CoreFont.HELVETICA);
            font.SetSize(7.0);
            
            table = new Table(headerFont, font);
            table.SetPosition(x, y);
            getTableData(node, headerFont, font, out data);
            table.SetData(data);
            table.SetCellPadding(3.0);
            table.AutoAdjustColumnWidths();
            // After auto-sizing, column 0 is fixed at 30% of that width. Any slack left is then
            // shared equally by the other columns.
            table.SetColumnWidth(0, width * 0.3);
            double tableWidth = table.GetWidth();

            //adjust columns
            if (tableWidth < width && data.Count > 0)
            {
                int extraCols = data[0].Count - 1;
                if (extraCols > 0)
                {
                    // Example: width 532, table 400 wide, 4 columns. Columns 1 to 3 each grow by
                    // 44.
                    double extra = (width - tableWidth) / extraCols;
                    for (int i = 0; i < extraCols; i++)
                    {
                        // New widths are based on the cells of row 0.
                        table.SetColumnWidth(i + 1, table.GetCellAt(0,(i + 1)).width + extra);
                    }
                }
            }

            //Place the table on the page.

            while (true)
            {
                //Set positioning
                lastPoint = table.DrawOn(page);
                // Each continuation page restarts the table at y = 50 with the same x.
                if (!table.HasMoreData())
                {
                    break;
                }

                page = new Page(pdf, PDFjet.NET.Letter.PORTRAIT);
                table.SetPosition(x, 50);
            }

            // A table always ends its page. Whatever follows starts on a fresh page at y = 50,
            // keeping the x the table returned.
            page = new Page(pdf, PDFjet.NET.Letter.PORTRAIT);
            lastPoint.SetY(50);
        }

        /// <summary>
        /// Gets the data from the table nodes given.
        /// </summary>
        /// <param name="node">The current table node.</param>
        /// <param name="headerFont">The font for the header</param>
        /// <param name="font">The font for the data</param>
        /// <param name="data">The returned data from the table.</param>
        private void getTableData(XmlNode node, PDFjet.NET.Font headerFont, PDFjet.NET.Font font, out List<List<Cell>> data)
        {
            // Only the first "row" element uses the header font; every later row uses the body
            // font. Children that are not "row" are skipped and do not use up the header.
            PDFjet.NET.Font current = headerFont;
            data = new List<List<Cell>>();
            foreach (XmlNode nChild in node.ChildNodes)
            {
                List<Cell> cList = new List<Cell>();
                if (string.Equals(nChild.Name, "row"))
                {
                    foreach (XmlNode nC in nChild.ChildNodes)
                    {
                        if (string.Equals(nC.Name, "c"))
                        {
                            PDFjet.NET.Cell c = new PDFjet.NET.Cell(current,nC.InnerText);
                            c.SetPenColor(new int[]{224,224,224});
                            cList.Add(c);
                        }
                    }

                    // A row with no "c" children is still added, as an empty row.
                    data.Add(cList);
                    current = font;
                }
            }
        }

        /// <summary>
        /// Gets the colors for the draw point
        /// </summary>
        /// <param name="node">the current node</param>
        /// <param name="color">the color retrieved</param>
        private void getColor(XmlNode node, out int[] color)
        {
            color = null;
            string[] colorSplit;
            if (node.Attributes["color"] != null && !string.IsNullOrEmpty(node.Attributes["color"].Value))
            {
                // Components are space-separated hex values: "FF 80 00" gives {255, 128, 0}. The
                // count is not checked here. With no attribute, color stays null and callers keep
                // the library default.
                colorSplit = node.Attributes["color"].Value.Split(' ');
                color = new int[colorSplit.Length];
                for (int i = 0; i < colorSplit.Length; i++)
                {
                    color[i] = int.Parse(colorSplit[i], NumberStyles.HexNumber);
                }
            }
        }

        /// <summary>
        /// Adds a box node to the report.
        /// </summary>
        /// <param name="page">the current page.</param>
        /// <param name="node">The current node.</param>
        private void addBox(ref Page page, XmlNode node)
        {
            //Create a box
            double x = 0;
            double y = 0;

            double width = 0;
            double height = 0;

            int[] color = null;
            bool fill = true;

            getXYPosition(node, out x, out y);
            getWidthHeight(page, node, out width, out height);
            getColor(node, out color);
            if (node.Attributes["fill"] != null && !string.IsNullOrEmpty(node.Attributes["fill"].Value))
            {
                // bool.Parse accepts "true" or "false" in any case; anything else throws.
                fill = bool.Parse(node.Attributes["fill"].Value);
            }
        
            //Draw the box
            Box box = new Box();
            box.SetPosition(x,y);
            box.SetSize(width, height);
            box.SetFillShape(fill);

            if (color != null)
            {
                box.SetColor(color);
            }

            // The box is drawn before its children so they appear on top of it.
            box.DrawOn(page);

            //Previous box for clean up
            Box curBox = currentBox;
            // The outer box is saved and restored after the children, so a nested box hands
            // placement back to its parent.
            currentBox = box;

            //Expand child nodes
            foreach (XmlNode n in node.ChildNodes)
            {
                expandInstruction(ref page, n);
            }

            // The cursor then goes to the box's bottom-right corner, overriding whatever the
            // children left. The next sibling is therefore positioned from the box.
            currentBox = curBox;

            //Set last point
            lastPoint.SetX(x + width);
            lastPoint.SetY(y + height);
        }

        /// <summary>
        /// Gets the font and size of the font to be used with a text element.
        /// </summary>
        /// <param name="node">The current xml node.</param>
        /// <param name="font">The name of the font.</param>
        /// <param name="size">The size of the font in points.</param>
        private void getFont(XmlNode node, out string font, out int size)
        {
            size = 10;
            font = CoreFont.HELVETICA;
            if (node.Attributes["size"] != null && !string.IsNullOrEmpty(node.Attributes["size"].Value))
            {
                // The size must be a whole number; "10.5" throws.
                size = int.Parse(node.Attributes["size"].Value);
            }

            if (node.Attributes["font"] != null && !string.IsNullOrEmpty(node.Attributes["font"].Value))
            {
                font = node.Attributes["font"].Value;
            }
        }

        /// <summary>
        /// Adds text to a page.
        /// </summary>
        /// <param name="page">The current page.</param>
        /// <param name="node">The current node.</param>
        private void addText(Page page, XmlNode node)
        {
            double x = 0;
            double y = 0;

            //Font defaults
            int size = 10;
            string font = CoreFont.HELVETICA;

            //Color
            int[] color = null;

            getXYPosition(node, out x, out y);
            getColor(node, out color);

            //Font settings
            getFont(node, out font, out size);

            //Add the text
            Font f = new Font(pdf, font);
            f.SetSize(size);
            TextLine t = new TextLine(f, node.InnerText);
            t.SetPosition(x, y);

            if (color != null)
            {
                t.SetColor(color);
            }

            if (currentBox != null)
            {
                t.PlaceIn(currentBox);
            }

            // Text never moves the cursor, so an "lp:" after a text element is relative to
            // whatever came before it.
            t.DrawOn(page);
        }

        /// <summary>
        /// Calculate the X and Y position of an element based on an attribute set
        /// in the XML.
        /// </summary>
        /// <param name="node">The instruction node.</param>
        /// <param name="x">The X position.</param>
        /// <param name="y">The Y position.</param>
        private void getXYPosition(XmlNode node, out double x, out double y)
        {
            x = 0.0;
            y = 0.0;

            //Positioning
            if (node.Attributes["x"] != null && !string.IsNullOrEmpty(node.Attributes["x"].Value))
            {
                // An "lp:" value is an offset from the cursor: "lp:15" with the cursor at x 200
                // gives 215. Text before the marker is ignored. A missing attribute gives 0.
                int start = node.Attributes["x"].Value.IndexOf("lp:");
                if (start > -1)
                {
                    x = double.Parse(node.Attributes["x"].Value.Substring(start + 3));
                    x += lastPoint.GetX();
                }
                else
                {
                    x = double.Parse(node.Attributes["x"].Value);
                }
            }

            if (node.Attributes["y"] != null && !string.IsNullOrEmpty(node.Attributes["y"].Value))
            {
                int start = node.Attributes["y"].Value.IndexOf("lp:");
                if (start > -1)
                {
                    y = double.Parse(node.Attributes["y"].Value.Substring(start + 3));
                    y += lastPoint.GetY();
                }
                else
                {
                    y = double.Parse(node.Attributes["y"].Value);
                }
            }
        }

        /// <summary>
        /// Gets the width and height for the node based on specific page
        /// </summary>
        /// <param name="page">The current page.</param>
        /// <param name="node">The current node.</param>
        /// <param name="width">The calculated width.</param>
        /// <param name="height">The calculated height.</param>
        private void getWidthHeight(Page page, XmlNode node, out double width, out double height)
        {
            width = 0.0;
            height = 0.0;

            //Width and height
            if (node.Attributes["width"] != null)
            {
                // A "pw:" value is relative to the page width, so "pw:-100" gives the page width
                // less 100. "ph:" works the same way for height.
                int pw = node.Attributes["width"].Value.IndexOf("pw:");
                if (pw > -1)
                {
                    width = double.Parse(node.Attributes["width"].Value.Substring(pw + 3));
                    width += page.width;
                }
                else
                {
                    width = double.Parse(node.Attributes["width"].Value);
                }
            }

            if (node.Attributes["height"] != null)
            {
                int ph = node.Attributes["height"].Value.IndexOf("ph:");
                if (ph > -1)
                {
                    height = double.Parse(node.Attributes["height"].Value.Substring(ph + 3));
                    height += page.height;
                }
                else
                {
                    height = double.Parse(node.Attributes["height"].Value);
                }
            }
        }
        
        /// <summary>
        /// Add an image to the PDF file.
        /// </summary>
        /// <param name="page">The current page</param>
        /// <param name="node">The current node</param>
        private void addImage(Page page, XmlNode node)
        {
            Image img;
            double x = 0, y = 0;
            double scale = 1;

            //Get the full paths.
            string root = Directory.GetCurrentDirectory();
            string fullPath = null;
            

            getXYPosition(node, out x, out y);
            if (node.Attributes["scale"] != null && !string.IsNullOrEmpty(node.Attributes["scale"].Value))
            {
                scale = double.Parse(node.Attributes["scale"].Value);
            }

            //Paths for the image output
            string path = null;
            if (node.Attributes["path"] != null && !string.IsNullOrEmpty(node.Attributes["path"].Value))
            {
                path = node.Attributes["path"].Value;
            }

            //Path checks
            if (path != null)
            {
                fullPath = Path.Combine(root, path);
                // The lookup order is the working directory, its html subfolder, then the
                // WebConsole html folder. Each candidate must resolve inside its own folder.
                // Unlike graph files, image files are left in place.
                if (!isWithinFolder(root, fullPath) || !File.Exists(fullPath))
                {
                    //try the local html directory in the bin
                    string htmlFolder = Path.Combine(root, ".\\html");
                    fullPath = Path.Combine(htmlFolder, path);
                    if (!isWithinFolder(htmlFolder, fullPath) || !File.Exists(fullPath))
                    {
                        //Try the WebConsole folder
                        string webFolder = Path.Combine(root, "..\\..\\..\\WebConsole\\html");
                        fullPath = Path.Combine(webFolder, path);
                        if (!isWithinFolder(webFolder, fullPath) || !File.Exists(fullPath))
                        {
                            // When the image is not found, nothing is drawn and the cursor does
                            // not move.
                            return;
                        }
                    }
                }

                //Add the image
                using (FileStream imageStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                {
                    img = new Image(pdf, imageStream, ImageType.PNG);
                }
                img.SetPosition(x, y);
                img.ScaleBy(scale);

                if (currentBox != null)
                {
                    img.PlaceIn(currentBox);
                }

                img.DrawOn(page);

                //Set last point
                lastPoint.SetX(x + img.GetWidth());
                lastPoint.SetY(y + img.GetHeight());
            }
            else
            {
                // With no path nothing is drawn, but the cursor still moves to the given position.
                lastPoint.SetX(x);
                lastPoint.SetY(y);
            }
        }
    }
}
