using System;
using System.Xml;
using System.IO;
using System.Text;

namespace Dorlator
{
    class Program
    {
        /*
         * Print a simple command line help for running the application
         */
        private static void PrintUsage()
        {
            Console.WriteLine("Usage: [-v] <webservice url> <username> <password> <output filename>");
            Console.WriteLine("-v Verbose output");
            Console.WriteLine("OR");
            Console.WriteLine();
            Console.WriteLine("[-v] -control <webservice url> <username> <password> <virtual machine name> <action> <output filename>");
            Console.WriteLine("-v Verbose output");
        }

        /*
         * Main
         */
        static void Main(string[] args)
        {
            // Number of leading switches, which shifts every positional argument. "-control" is
            // recognised only first or straight after "-v", so "-control -v" is not treated as
            // verbose.
            int extraFlagCount = 0;
            bool verbose = false;
            bool control = false;
            //If we are given the verbose switch, move args over by 1
            if(args.Length >= 1 && String.Compare(args[0], "-v", true) == 0)
            {
                extraFlagCount++;
                verbose = true;

                //If we are given the control switch, move args over again by 1
                if(args.Length >= 2 && String.Compare(args[1], "-control", true) == 0)
                {
                    extraFlagCount++;
                    control = true;
                }
            }
            else if(args.Length >= 1 && String.Compare(args[0], "-control", true) == 0)
            {
                extraFlagCount++;
                control = true;
            }

            // Check the command line
            if (args.Length < 3 + extraFlagCount)
            {
                PrintUsage();
                return;
            }

            // Control mode also needs the virtual machine name and the action, so five positional
            // arguments.
            if (control == true && args.Length < 5 + extraFlagCount)
            {
                PrintUsage();
                return;
            }
            
            // Now open the output file (if any)
            XmlTextWriter output = null;
            FileStream outputStream = null;
            // The output file is optional: it is the fourth positional argument in stats mode and
            // the sixth in control mode, otherwise XML goes to the console. For example, "-v
            // -control url user pass vm action out.xml" gives extraFlagCount 2, so the file name
            // is args[7].
            if(control == false && args.Length >= 4 + extraFlagCount)
            {
                // FileMode.Create overwrites an existing file.
                outputStream = File.Open(args[3 + extraFlagCount], FileMode.Create, FileAccess.Write, FileShare.None);
                output = new XmlTextWriter(outputStream, System.Text.Encoding.UTF8);
            }
            else if (control == true && args.Length >= 6 + extraFlagCount)
            {
                outputStream = File.Open(args[5 + extraFlagCount], FileMode.Create, FileAccess.Write, FileShare.None);
                output = new XmlTextWriter(outputStream, System.Text.Encoding.UTF8);
            }
            else
            {
                output = new XmlTextWriter(Console.OpenStandardOutput(), System.Text.Encoding.UTF8);
            }

            // The root element is opened before the try block so the finally block can always
            // write the stop time and close it, even after an error.
            output.WriteStartElement("vmdata");

            try
            {
                //What is the time right now? Write it as a string
                DateTime currentTime = System.DateTime.Now;
                output.WriteElementString("starttime", currentTime.ToShortDateString() + " " + currentTime.ToLongTimeString());
                output.WriteWhitespace("\r\n");

                // Create the connection object
                VmwareServiceConnection vmwareService = new VmwareServiceConnection(output, verbose);
                // If Connect returns false, only the start and stop times are written.
                if (vmwareService.Connect(args[0 + extraFlagCount], args[1 + extraFlagCount], args[2 + extraFlagCount]))
                {
                    try
                    {
                        if(control == true)
                        {
                            vmwareService.ControlVMs(args[3 + extraFlagCount], args[4 + extraFlagCount]);
                        }
                        else
                        {
                            //Gather basic information about the host
                            vmwareService.GatherHostInfo();

                            // Read the VMs
                            vmwareService.EnumerateVMsAndStats();
                        }
                    }
                    finally
                    {
                        // The session is logged out even when the work above throws.
                        vmwareService.Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                output.WriteElementString("error", "Error: " + e.Message);
            }
            finally
            {
                //What is the time right now? Write it as a string
                DateTime currentTime = System.DateTime.Now;
                output.WriteElementString("stoptime", currentTime.ToShortDateString() + " " + currentTime.ToLongTimeString());

                // Closes "vmdata"; this must happen before the writer is closed.
                output.WriteEndElement();

                // Close essential resources
                if (output != null)
                {
                    output.Close();
                }

                if(outputStream != null)
                {
                    outputStream.Close();
                    outputStream.Dispose();
                }
            }
        }
    }
}
