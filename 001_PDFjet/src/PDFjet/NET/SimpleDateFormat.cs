using System;
using System.Collections.Generic;

namespace PDFjet.NET
{
    /**
     * This class solves the problem of formating date strings
     * in a manner required for PDF documents.
     *
     * Example:  (D:20010701090434-05'00')
     *
     * This class handles date strings that conform to PDF Reference, Second Edition,
     * Addendum for Version 1.3.
     */
    public class SimpleDateFormat
    {
        private string format;


	/**
	 * Creates a new <code>SimpleDateFormat</code> object instance.
	 *
	 * @param format a <code>String</code> value
	 */
	public SimpleDateFormat(string format)
	{
	    this.format = format;
	}
	
	/**
	 * This method formats the date for inclusion in PDF file.
	 *
	 * @param now a <code>DateTime</code> value
	 * @return a <code>string</code> value
	 */
	public string Format(DateTime now)
	{
            string str = now.Year + "";
            // Only the character at index 4 is checked. A '-' there selects the separated form
            // yyyy-MM-ddTHH:mm:ss, and anything else selects the compact form ending in Z. The
            // format must be at least five characters long.
            if (format[4] == '-')
            {
                List<string> list = new List<string>();
                list.Add("-");
                list.Add((now.Month) + "");
                list.Add("-");
                list.Add(now.Day + "");
                list.Add("T");
                list.Add(now.Hour + "");
                list.Add(":");
                list.Add(now.Minute + "");
                list.Add(":");
                list.Add(now.Second + "");
                for (int i = 0; i < list.Count; i++)
                {
                    string s = (list[i] + "");
                    // Single digits get a leading zero, so month 7 becomes "07". Separators are
                    // not digits and pass through unchanged.
                    if (s.Length == 1 && Char.IsDigit(s[0]))
                        str += "0";
                    str += s;
                }
            }
            else
            {
                List<int> list = new List<int>();
                list.Add((now.Month));
                list.Add(now.Day);
                list.Add(now.Hour);
                list.Add(now.Minute);
                list.Add(now.Second);
                for (int i = 0; i < list.Count; i++)
                {
                    string s = (list[i] + "");
                    if (s.Length == 1)
                        str += "0";
                    str += s;
                }
                str += "Z";
            }
            return str;
	}
    }

}
