/*
 * Runs Dorlator's entry point in-process against a per-test copy of the sample inventory and
 * asserts on the XML it writes. The constructor points VIM_INVENTORY at that copy, so power
 * changes and perf edits stay in the copy and later runs within the same test see them. Run
 * appends the output path as the last argument, and Stats and Control build the two argument
 * shapes on top of it. EditHostPerf must be called before the run that should see its change. Only
 * the console test starts Dorlator as a separate dotnet process, because that output goes to
 * standard output rather than to a file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs Dorlator through its Main against a copy of the sample inventory that the vSphere
    /// stand-in serves.
    /// </summary>
    public class DorlatorTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own temporary folder
        /// and its own inventory copy.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string inventory;

        public DorlatorTests()
        {
            inventory = Path.Combine(folder, "inventory.xml");
            // Copying the inventory from the test output folder keeps that file unchanged, even
            // when a test powers machines on or off or rewrites perf samples.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "inventory.xml"), inventory);
            // The environment variable is process-wide, so it always names the copy of the test
            // most recently constructed.
            Environment.SetEnvironmentVariable("VIM_INVENTORY", inventory);
        }

        /// <summary>
        /// Every run in a folder writes the same output.xml and overwrites the last one, so the
        /// element returned is always that of this run.
        /// </summary>
        private XElement Run(params string[] args)
        {
            string output = Path.Combine(folder, "output.xml");
            // The argument array is wrapped in an object[] so reflection passes it as Main's
            // single string[] parameter instead of spreading it.
            typeof(Dorlator.Program).Assembly.EntryPoint.Invoke(null, new object[] { args.Append(output).ToArray() });
            return XElement.Load(output);
        }

        private XElement Stats()
        {
            return Run("https://localhost", "administrator", "vmware");
        }

        private XElement Control(string vm, string action)
        {
            // The six positional arguments are the flag, url, user, password, machine name and
            // action; only the result's vm element is returned.
            return Run("-control", "https://localhost", "administrator", "vmware", vm, action).Element("vm");
        }

        private static XElement Vm(XElement stats, string name)
        {
            // Single throws when no machine, or more than one, has the name, so a missing or
            // duplicated machine fails the test here.
            return stats.Element("vms").Elements("vm").Single(v => v.Element("name").Value == name);
        }

        private void EditHostPerf(Action<XElement> edit)
        {
            XDocument document = XDocument.Load(inventory);
            // host-9 is the host whose perf element holds the samples the metrics tests change.
            edit(document.Root.Elements("perf").Single(p => p.Attribute("entity").Value == "host-9"));
            document.Save(inventory);
        }

        /// <summary>
        /// 68719476736 is 64 × 1024³ bytes. A datastore's name is read as the name element that
        /// comes before its url element. db01 is off, so it has neither metrics nor guest disks.
        /// </summary>
        [Fact]
        public void StatsOfTheHostAndEveryVmGoToTheFile()
        {
            XElement stats = Stats();
            XElement host = stats.Element("host");
            Assert.Equal("8", host.Element("hostconfig").Element("cpus").Value);
            Assert.Equal("68719476736", host.Element("hostconfig").Element("memory").Value);
            Assert.Equal("6.7.0", host.Element("productinfo").Element("version").Value);
            Assert.Equal(new[] { "datastore1", "backup" }, host.Element("datastores").Elements("datastore").Select(d => d.Element("url").ElementsBeforeSelf("name").Single().Value));
            XElement metrics = host.Element("metrics");
            Assert.Equal("20", metrics.Attribute("intervalid").Value);
            Assert.Equal(new[] { "1420", "4610", "305", "190" }, metrics.Elements("metric").Select(m => m.Element("value").Value));
            Assert.Equal("vmnic0", metrics.Elements("metric").Last().Element("instance").Value);
            Assert.Equal("cpu", metrics.Elements("metric").First().Element("group").Value);

            Assert.Equal(new[] { "web01", "db01", "test01" }, stats.Element("vms").Elements("vm").Select(v => v.Element("name").Value));
            XElement web = Vm(stats, "web01");
            Assert.Equal("4096", web.Element("guestconfig").Element("memorymb").Value);
            Assert.Equal("Ubuntu Linux (64-bit)", web.Element("guestos").Value);
            Assert.Equal("4", web.Element("snapshots").Value);
            Assert.Equal(2, web.Element("datastores").Elements().Count());
            Assert.Equal(new[] { "Hard disk 1", "Hard disk 2" }, web.Element("disks").Elements("disk").Select(d => d.Element("name").Value));
            Assert.Equal(new[] { "/", "/data" }, web.Element("guestdisks").Elements("disk").Select(d => d.Element("pathname").Value));
            Assert.Equal("online", web.Element("status").Value);
            Assert.Equal(new[] { "815", "2270" }, web.Element("metrics").Elements("metric").Select(m => m.Element("value").Value));
            XElement db = Vm(stats, "db01");
            Assert.Equal("offline", db.Element("status").Value);
            Assert.Null(db.Element("metrics"));
            Assert.Null(db.Element("guestdisks"));
        }

        /// <summary>
        /// The standard output is read to its end before WaitForExit, so a full pipe cannot block
        /// the child. A leading byte order mark is trimmed so the text starts with the XML.
        /// </summary>
        [Fact]
        public void StatsGoToTheConsoleWhenNoFileIsNamed()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Dorlator.dll"), "https://localhost", "administrator", "vmware" });
            start.RedirectStandardOutput = true;
            using Process process = Process.Start(start);
            XElement stats = XElement.Parse(process.StandardOutput.ReadToEnd().TrimStart('\uFEFF'));
            process.WaitForExit();
            Assert.Equal(3, stats.Element("vms").Elements("vm").Count());
        }

        /// <summary>
        /// Timestamps appear only with -v; the first one comes from the connect step, and one ends
        /// the VM enumeration.
        /// </summary>
        [Fact]
        public void VerboseAddsTimestamps()
        {
            Assert.Empty(Stats().Descendants("timestamp"));
            XElement stats = Run("-v", "https://localhost", "administrator", "vmware");
            Assert.StartsWith("START Connect()", stats.Descendants("timestamp").First().Value);
            Assert.Contains(stats.Descendants("timestamp"), t => t.Value.StartsWith("END EnumerateVMsAndStats()"));
        }

        /// <summary>
        /// A code of 0 means the action succeeded. The status comes from a fresh stats run on the
        /// same inventory copy, and suspend and standby read as offline.
        /// </summary>
        [Theory]
        [InlineData("db01", "on", "online")]
        [InlineData("web01", "off", "offline")]
        [InlineData("web01", "reset", "online")]
        [InlineData("web01", "suspend", "offline")]
        [InlineData("web01", "guest-reboot", "online")]
        [InlineData("web01", "guest-shutdown", "offline")]
        [InlineData("web01", "guest-standby", "offline")]
        public void ControlChangesThePowerState(string vm, string action, string status)
        {
            Assert.Equal("0", Control(vm, action).Element("code").Value);
            Assert.Equal(status, Vm(Stats(), vm).Element("status").Value);
        }

        /// <summary>
        /// Task faults and guest operation errors carry different prefixes, and these messages must
        /// match exactly, including the double space after "complete.". A failed action writes an
        /// error but no code.
        /// </summary>
        [Theory]
        [InlineData("web01", "on", "Task failed to complete.  Fault: Vmware.MethodFault. Message: The attempted operation cannot be performed in the current state (Powered on).")]
        [InlineData("test01", "suspend", "Task failed to complete.  Fault: Vmware.MethodFault. Message: The attempted operation cannot be performed in the current state (Suspended).")]
        [InlineData("db01", "guest-reboot", "Error: The attempted operation cannot be performed in the current state (Powered off).")]
        [InlineData("nothing", "on", "Could not find the virtual machines: 'nothing'.")]
        [InlineData("web01", "explode", "Unknown action: explode")]
        public void ControlReportsWhatItCannotDo(string vm, string action, string error)
        {
            XElement result = Control(vm, action);
            Assert.Equal(error, result.Element("error").Value);
            Assert.Null(result.Element("code"));
        }

        /// <summary>
        /// A failed login still writes the start and stop times around the error, and the root
        /// holds only these five elements, in this order.
        /// </summary>
        [Fact]
        public void WrongPasswordWritesTheConnectionErrorAndTheTimes()
        {
            XElement stats = Run("https://localhost", "administrator", "wrong");
            Assert.Equal(new[] { "starttime", "connectto", "username", "error", "stoptime" }, stats.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("Error connecting to webservice: Cannot complete login due to an incorrect user name or password.", stats.Element("error").Value);
        }

        /// <summary>
        /// With -control, four arguments lack the machine and the action, so only the usage text is
        /// printed.
        /// </summary>
        [Fact]
        public void TooFewArgumentsPrintUsage()
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            typeof(Dorlator.Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-control", "https://localhost", "administrator", "vmware" } });
            Assert.StartsWith("Usage: [-v] <webservice url>", output.ToString());
        }

        /// <summary>
        /// Moving every sample to interval 300 leaves none at 20. The output then carries a warning
        /// attribute, reports interval 300 and still has all four metrics.
        /// </summary>
        [Fact]
        public void MetricsFallBackOnInterval300()
        {
            EditHostPerf(perf => perf.Elements("samples").ToList().ForEach(s => s.SetAttributeValue("intervalId", 300)));
            XElement metrics = Stats().Element("host").Element("metrics");
            Assert.Equal("Could not query the available metrics with intervalid 20 falling back on 300.", metrics.Attribute("warning").Value);
            Assert.Equal("300", metrics.Attribute("intervalid").Value);
            Assert.Equal(4, metrics.Elements("metric").Count());
        }

        /// <summary>
        /// With no samples at either interval, the intervalid stays 20 and an error element takes
        /// the place of the metrics.
        /// </summary>
        [Fact]
        public void MetricsWithNoSamplesAtEitherIntervalReportAnError()
        {
            EditHostPerf(perf => perf.Elements("samples").Remove());
            XElement metrics = Stats().Element("host").Element("metrics");
            Assert.Equal("20", metrics.Attribute("intervalid").Value);
            Assert.Equal("Could not query the available metrics for the current and default intervals.", metrics.Element("error").Value);
        }

        [Fact]
        public void MetricOfAnUnknownCounterIsWrittenAsUnknown()
        {
            // The added sample, with counter 999, is appended last. Each of its descriptive fields
            // is written as "unknown", followed by the value 7.
            EditHostPerf(perf => perf.Add(new XElement("samples", new XAttribute("intervalId", 20), new XAttribute("counterId", 999), new XAttribute("value", "7"))));
            XElement metric = Stats().Element("host").Element("metrics").Elements("metric").Last();
            Assert.Equal(new[] { "unknown", "unknown", "unknown", "unknown", "7" }, metric.Elements().Select(e => e.Value));
        }
    }
}
