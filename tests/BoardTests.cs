/*
 * End-to-end tests that drive the real window over a serial port to a board process named by
 * environment variables. Connect shows a form and waits for it to report the port connected. Until
 * pumps window messages while it polls a condition, so the form's replies can reach the test
 * thread. Apply and Signal build on these to change the board's mask or pause its process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Telnolio.DelayLine.Desktop.Tests.MainFormTests;

namespace Telnolio.DelayLine.Desktop.Tests
{
    /// <summary>
    /// Runs the window against the stand-in board that stubs/start serves on DELAY_BOARD_PORT.
    /// </summary>
    public class BoardTests
    {
        static readonly string Port = Environment.GetEnvironmentVariable("DELAY_BOARD_PORT");

        static MainForm Connect()
        {
            Assert.True(Port != null, "Run the tests through stubs/start, which starts the stand-in board.");
            // Installed so the form's awaited work resumes on this thread, where the DoEvents loop
            // in Until runs it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm();
            form.Show();
            Find<ComboBox>(form, c => true).SelectedItem = Port;
            Click(form, "Connect");
            Until(() => Shows(form, Port + " connected"));
            return form;
        }

        static void Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Checks every 10 ms for up to 6 seconds and pumps messages each time.
            while (!condition() && clock.ElapsedMilliseconds < 6000) { Application.DoEvents(); Thread.Sleep(10); }
            // Checking again here turns a timeout into a test failure instead of a silent return.
            Assert.True(condition());
        }

        static bool Shows(Form form, string text)
        {
            return Find<Label>(form, l => l.Text == text) != null;
        }

        /// <summary>
        /// Clicks a button that sends a mask and waits until the board's readback is shown and the
        /// window is idle again.
        /// </summary>
        static void Apply(Form form, string button, string shown)
        {
            Click(form, button);
            Until(() => Find<Button>(form, b => b.Text == "Bypass").Enabled && Shows(form, shown));
        }

        static void Signal(string name)
        {
            // Sends the named signal to the board process through the kill command: STOP pauses it
            // and CONT resumes it.
            Process.Start("kill", "-" + name + " " + Environment.GetEnvironmentVariable("DELAY_BOARD_PID")).WaitForExit();
        }

        [Fact]
        public void ConnectReadsTheBoardAndSendsNoSetting()
        {
            // A separate client puts 0x30 (bits 5 and 6) on the board and frees the port before
            // the form connects, so seeing 2 of 19 proves the form read the board's state.
            using (var client = DeviceClient.Open(Port)) { client.Identify(); client.SetMask(0x30); }
            using (var form = Connect())
            {
                Assert.True(Shows(form, "2 of 19 delay bits active"));
                Assert.Equal("Bit 5 delay active", Find<Button>(form, b => b.Text == "Bit 05").AccessibleName);
            }
        }

        [Fact]
        public void BitsAndBypassFollowTheReadback()
        {
            using (var form = Connect())
            {
                Apply(form, "Bypass", "Optical bypass — all bits bypassed");
                Apply(form, "Bit 04", "1 of 19 delay bits active");
                Assert.Equal("Bit 4 delay active", Find<Button>(form, b => b.Text == "Bit 04").AccessibleName);
            }
        }

        [Fact]
        public void PollShowsTtlModeAndItLocksTheControls()
        {
            string ttl = Environment.GetEnvironmentVariable("DELAY_BOARD_TTL");
            using (var form = Connect())
            {
                // Adding a step enables Run sequence, so its later disabling can only come from
                // TTL mode.
                Click(form, "Add step");
                // Creating the file named by DELAY_BOARD_TTL makes the board report external TTL
                // mode, and the form has to pick that up by polling.
                File.WriteAllText(ttl, "");
                try { Until(() => Shows(form, "External TTL mode — computer control is disabled.")); }
                finally { File.Delete(ttl); }
                Assert.False(Find<Button>(form, b => b.Text == "Bit 01").Enabled);
                Assert.False(Find<Button>(form, b => b.Text == "Run sequence").Enabled);
                // Deleting the file ends TTL mode, and the next poll re-enables the controls.
                Until(() => Shows(form, "Connected — click the buttons to control the delay line."));
                Assert.True(Find<Button>(form, b => b.Text == "Run sequence").Enabled);
            }
        }

        [Fact]
        public void SequenceRunsToCompletionOrStopsDuringAHold()
        {
            using (var form = Connect())
            {
                var hold = Find<NumericUpDown>(form, n => true);
                hold.Value = 250;
                // Step 1 is bypass held 250 ms and step 2 is bit 7 held 3,600,000 ms, so Stop
                // lands during that hold.
                Apply(form, "Bypass", "Optical bypass — all bits bypassed");
                Click(form, "Add step");
                hold.Value = 3600000;
                Apply(form, "Bit 07", "1 of 19 delay bits active");
                Click(form, "Add step");
                Apply(form, "Bypass", "Optical bypass — all bits bypassed");

                Click(form, "Run sequence");
                Until(() => Shows(form, "Cycle 1  ·  Step 2/2  ·  Holding 3,600,000 ms"));
                Assert.True(Shows(form, "1 of 19 delay bits active"));
                Click(form, "Stop");
                Until(() => Shows(form, "Stopped. Last confirmed state held."));

                Find<CheckBox>(form, c => c.Text == "Repeat").Checked = false;
                // Shortening step 2's hold to 250 ms with Repeat off lets the run finish on bit 7.
                Select(form, 1); hold.Value = 250; Click(form, "Update step");
                Click(form, "Run sequence");
                Until(() => Shows(form, "Sequence complete. Last applied state held."));
                Assert.True(Shows(form, "1 of 19 delay bits active"));
            }
        }

        [Fact]
        public void DisconnectLeavesTheBoardAsItIs()
        {
            using (var form = Connect())
            {
                Click(form, "Disconnect");
                Until(() => Shows(form, "Not connected"));
                Assert.True(Shows(form, "Disconnected. Board outputs are unchanged."));
                Assert.True(Find<Button>(form, b => b.Text == "Connect").Enabled);
            }
        }

        [Fact]
        public void SilentBoardStopsTheConnection()
        {
            using (var form = Connect())
            {
                // Pausing the board leaves commands unanswered, so the form's reads time out and
                // it drops the connection.
                Signal("STOP");
                try { Until(() => Shows(form, "Connection stopped. Reconnect to read the actual output state.")); }
                finally { Signal("CONT"); Thread.Sleep(300); }
                Assert.True(Shows(form, "Not connected"));
            }
        }
    }
}
