using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EltaZa.LightingControl;
using Xunit;

namespace Tests
{
    // Runs against the PIM stand-in: stubs/with-pim sets PIM_PORT and PIM_LOG. The tests share the
    // stand-in, so they stay in this one class and never run in parallel with each other.
    public class LightingControlTests
    {
        /// <summary>
        /// Env is called from field initializers, and xUnit builds a new instance for each test, so
        /// a missing variable fails every test before it runs.
        /// </summary>
        static string Env(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            Assert.False(string.IsNullOrEmpty(value), name + " is not set: run the tests through stubs/with-pim");
            return value;
        }

        readonly string port = Env("PIM_PORT");
        readonly string log = Env("PIM_LOG");

        // Whole lines the stand-in has printed so far: "PA <hex>" or "PE <hex>".
        string[] PimLines()
        {
            // The piece after the last newline is dropped because it is either empty or a line
            // still being written. For example, "PA a\nPA b" splits into two pieces and returns
            // only "PA a".
            string[] pieces = File.ReadAllText(log).Split('\n');
            return pieces.Take(pieces.Length - 1).ToArray();
        }

        // Waits for the stand-in to print count lines after the first seen, and returns those.
        string[] PimLinesAfter(int seen, int count)
        {
            Stopwatch clock = Stopwatch.StartNew();
            string[] lines;
            // The log is polled every 20 ms for up to 5 s. On timeout the lines gathered so far
            // are returned, so the caller's assertion reports the shortfall instead of the test
            // hanging.
            while ((lines = PimLines()).Length < seen + count && clock.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            // Skip(seen) drops earlier lines. The result can hold more than count lines if extra
            // packets arrived.
            return lines.Skip(seen).ToArray();
        }

        [Fact]
        public void ConnectTestsTheLinkWithThePim()
        {
            var control = new LightingControl();
            var changes = new List<bool>();
            control.IsConnectedChanged += (sender, args) => changes.Add(args.IsConnected);
            // The count is taken before Connect so that the connect packet is the first new line.
            int seen = PimLines().Length;

            control.Connect(port);

            Assert.True(control.IsConnected);
            Assert.Equal(new[] { true }, changes);
            Assert.Null(control.LastError);
            Assert.Equal(port, control.ComPort);
            // Connect sends exactly one packet, and it is the same string the table below expects
            // for ToggleTrigger1(true).
            Assert.Equal(new[] { "PA 87040203FF2051" }, PimLinesAfter(seen, 1));
        }

        [Fact]
        public void EachCommandSendsItsPacket()
        {
            // Each row gives a name, the command, the packet it should send, the trigger id
            // expected in TriggerEnabledChanged (0 means no event expected), and the expected
            // enabled flag. Dim 0 expects the same packet as LightsOff LinearDim, and Dim 30
            // expects the same packet as Dim 10.
            var table = new (string name, Func<LightingControl, bool> call, string packet, int trigger, bool enabled)[]
            {
                ("LightsOn Instant", c => c.LightsOn(LightingTransition.Instant), "87040201FF2053", 0, false),
                ("LightsOn LinearDim", c => c.LightsOn(LightingTransition.LinearDim), "8704020BFF2049", 0, false),
                ("LightsOff Instant", c => c.LightsOff(LightingTransition.Instant), "87040202FF2052", 0, false),
                ("LightsOff LinearDim", c => c.LightsOff(LightingTransition.LinearDim), "8704020CFF2048", 0, false),
                ("Dim 0", c => c.LightsDimToPercentage(0), "8704020CFF2048", 0, false),
                ("Dim 5", c => c.LightsDimToPercentage(5), "87040205FF204F", 0, false),
                ("Dim 10", c => c.LightsDimToPercentage(10), "87040206FF204E", 0, false),
                ("Dim 15", c => c.LightsDimToPercentage(15), "87040207FF204D", 0, false),
                ("Dim 20", c => c.LightsDimToPercentage(20), "87040208FF204C", 0, false),
                ("Dim 25", c => c.LightsDimToPercentage(25), "87040209FF204B", 0, false),
                ("Dim 50", c => c.LightsDimToPercentage(50), "8704020AFF204A", 0, false),
                ("Dim 30", c => c.LightsDimToPercentage(30), "87040206FF204E", 0, false),
                ("Trigger1 on", c => c.ToggleTrigger1(true), "87040203FF2051", 1, true),
                ("Trigger1 off", c => c.ToggleTrigger1(false), "87040203FF2150", 1, false),
                ("Trigger2 on", c => c.ToggleTrigger2(true), "87040204FF2050", 2, true),
                ("Trigger2 off", c => c.ToggleTrigger2(false), "87040204FF214F", 2, false),
            };
            foreach (var row in table)
            {
                // A fresh control is connected for each row, so every row sees the connect packet
                // followed by its own packet.
                var control = new LightingControl();
                int seen = PimLines().Length;
                control.Connect(port);
                var triggers = new List<string>();
                // The handler is attached after Connect so that only events from the command
                // itself are recorded.
                control.TriggerEnabledChanged += (sender, args) => triggers.Add(row.name + ": " + args.TriggerId + " " + args.Enabled);

                Assert.True(row.call(control), row.name);

                // The row name is prefixed to every line so that a mismatch shows which row
                // failed.
                var expectedLines = new[] { row.name + ": PA 87040203FF2051", row.name + ": PA " + row.packet };
                Assert.Equal(expectedLines, PimLinesAfter(seen, 2).Select(line => row.name + ": " + line));
                var expected = row.trigger == 0 ? new string[0] : new[] { row.name + ": " + row.trigger + " " + row.enabled };
                Assert.Equal(expected, triggers);
                Assert.Null(control.LastError);
            }
        }

        [Fact]
        public void CommandsInARowAreSpacedByOneSecond()
        {
            var control = new LightingControl();
            control.Connect(port);
            // The clock starts after Connect, and each reading is taken after a command returns,
            // so the gaps measured are between command completions. The 900 ms threshold leaves
            // 100 ms of slack for timing.
            Stopwatch clock = Stopwatch.StartNew();

            Assert.True(control.LightsOn(LightingTransition.Instant));
            long first = clock.ElapsedMilliseconds;
            Assert.True(control.LightsDimToPercentage(25));
            long second = clock.ElapsedMilliseconds;
            Assert.True(control.ToggleTrigger1(true));
            long third = clock.ElapsedMilliseconds;

            Assert.True(second - first >= 900, "second command after " + (second - first) + " ms");
            Assert.True(third - second >= 900, "third command after " + (third - second) + " ms");
        }

        [Fact]
        public void ConnectRejectsAnEmptyPortName()
        {
            var control = new LightingControl();
            control.Connect(port);

            // An empty name is rejected even on a connected control, and the message wraps the
            // given name in single quotes.
            var empty = Assert.Throws<ArgumentException>(() => control.Connect(""));
            Assert.Equal("Must specify a valid com port: ''", empty.Message);
            Assert.Throws<ArgumentException>(() => control.Connect(null));
            // The rejected names leave the port from the earlier successful Connect in place.
            Assert.Equal(port, control.ComPort);
        }

        [Fact]
        public void AMissingPortReportsErrors()
        {
            // A new GUID makes the path one that cannot exist in the temp folder.
            string missing = Path.Combine(Path.GetTempPath(), "no-port-" + Guid.NewGuid());
            var control = new LightingControl();
            var errors = new List<LightingControlErrorEventArgs>();
            var changes = new List<bool>();
            control.ErrorChanged += (sender, args) => errors.Add(args);
            control.IsConnectedChanged += (sender, args) => changes.Add(args.IsConnected);

            // Connect does not throw for a missing port. It reports the failure through LastError
            // and a single ErrorChanged event that carries the port name.
            control.Connect(missing);

            Assert.False(control.IsConnected);
            Assert.Equal("Error trying to connect.", control.LastError.Message);
            Assert.NotNull(control.LastError.Exception);
            Assert.Same(control.LastError, Assert.Single(errors).ErrorInfo);
            Assert.Equal(missing, errors[0].PortName);

            // A command on an unconnected control returns false and replaces LastError with
            // "Command failed.", which also carries an exception.
            Assert.False(control.LightsOn(LightingTransition.Instant));
            Assert.Equal("Command failed.", control.LastError.Message);
            Assert.False(control.LightsOff(LightingTransition.Instant));
            Assert.False(control.LightsOff(LightingTransition.LinearDim));
            Assert.Equal("Command failed.", control.LastError.Message);
            Assert.NotNull(control.LastError.Exception);
            // The control was never connected, so its state never changed and no
            // IsConnectedChanged event was raised.
            Assert.Empty(changes);
        }

        [Fact]
        public void AFailedCommandMarksAConnectedControlDisconnected()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                string link = Path.Combine(folder, "pim");
                File.CreateSymbolicLink(link, port);
                var control = new LightingControl();
                var changes = new List<bool>();
                control.IsConnectedChanged += (sender, args) => changes.Add(args.IsConnected);
                control.Connect(link);
                Assert.True(control.IsConnected);

                File.Delete(link);

                Assert.False(control.LightsOn(LightingTransition.Instant));
                Assert.False(control.IsConnected);
                // The failed command both clears IsConnected and raises the change event, so the
                // record shows true from Connect followed by false.
                Assert.Equal(new[] { true, false }, changes);
                Assert.Equal("Command failed.", control.LastError.Message);
            }
            finally
            {
                // The recursive delete runs in finally, so the temp folder is removed even when an
                // assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
