/*
 * Command-line entry: reads an optional leading -z and two file names, passes the instructions
 * text, a buffered output stream and the compression choice to ReportBuilder, and returns 1 on a
 * usage error or any exception, else 0.
 */
using System;
using System.IO;

namespace TelreTra
{
    class Program
    {
        /*
         * Print a simple command line help for running the report builder
         */
        private static void PrintUsage()
        {
            Console.WriteLine("Usage: [-z] <instructions filename> <output filename>");
            Console.WriteLine("-z Compress the page contents");
        }

        /*
         * Main
         */
        static int Main(string[] args)
        {
            int extraFlagCount = 0;
            bool useZLib = false;
            // Only the first argument can be the flag, matched ignoring case, and it shifts the
            // two file names by one.
            if (args.Length >= 1 && String.Compare(args[0], "-z", true) == 0)
            {
                extraFlagCount++;
                useZLib = true;
            }

            if (args.Length < 2 + extraFlagCount)
            {
                PrintUsage();
                return 1;
            }

            BufferedStream stream = null;
            try
            {
                string instructions = File.ReadAllText(args[0 + extraFlagCount]);
                stream = new BufferedStream(File.Open(args[1 + extraFlagCount], FileMode.Create, FileAccess.Write, FileShare.None));
                using (ReportBuilder builder = new ReportBuilder(stream, useZLib, instructions))
                {
                    builder.Build();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
            finally
            {
                // Null when reading the instructions threw; otherwise the stream is closed on
                // success and failure alike.
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return 0;
        }
    }
}
