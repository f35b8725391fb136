/*
 * Checks a MainForm by driving its controls: the device list, the start and stop buttons and the
 * 4-by-4 key grid. Each test gets a new temporary folder with two empty device files, SN001 and
 * SN002, and points OTD_DEVICE_DIR at it. Key reports are made by appending lines such as "9 1" to
 * SN002. A timer closes and counts every form other than the main one, so message boxes do not
 * block a test and can be asserted on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Gardenor.Common.Controls;
using Xunit;

namespace VirtualKeyTest.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// A random name keeps runs from sharing device files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly MainForm form = new MainForm();
        /// <summary>
        /// A Windows Forms timer ticks only while a message loop runs, either Pump's DoEvents or a
        /// message box's own loop.
        /// </summary>
        private readonly Timer boxCloser = new Timer { Interval = 50 };
        private int boxes;

        public MainFormTests()
        {
            Directory.CreateDirectory(this.folder);
            // The device library opens each file at its end, so only lines appended later are read
            // as reports.
            File.WriteAllText(Path.Combine(this.folder, "SN001"), "");
            File.WriteAllText(Path.Combine(this.folder, "SN002"), "");
            // The variable is process-wide and is read again on each enumeration, so a test can
            // repoint it before clicking.
            Environment.SetEnvironmentVariable("OTD_DEVICE_DIR", this.folder);

            // A message box is modal: it is closed, and counted, from inside its own message loop.
            this.boxCloser.Tick += (sender, e) =>
            {
                // ToList copies the forms first, because Close removes a form from OpenForms
                // during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != this.form).ToList())
                {
                    this.boxes++;
                    box.Close();
                }
            };
            this.boxCloser.Start();
            // Show runs Load, which puts the form in the Stopped state.
            this.form.Show();
        }

        public void Dispose()
        {
            this.boxCloser.Dispose();
            this.form.Dispose();
            Directory.Delete(this.folder, true);
        }

        private Button Named(string name)
        {
            // A name not found gives null here, so the caller's member access throws.
            return (Button)this.form.Controls[name];
        }

        private ComboListControl DeviceList
        {
            get { return this.form.Controls.OfType<ComboListControl>().Single(); }
        }

        private ComboBox Combo
        {
            get { return this.DeviceList.Controls.OfType<ComboBox>().Single(); }
        }

        private Button KeyButton(int n)
        {
            TableLayoutPanel panel = this.form.Controls.OfType<TableLayoutPanel>().Single();
            // Button n sits at column n % 4, row n / 4; for example, button 9 is at column 1, row
            // 2.
            return (Button)panel.GetControlFromPosition(n % 4, n / 4);
        }

        private void ClickRequest()
        {
            // The request button is the list control's only Button.
            this.DeviceList.Controls.OfType<Button>().Single().PerformClick();
        }

        private void Append(string line)
        {
            // SN002 is the second listed device, the one that tests start.
            File.AppendAllText(Path.Combine(this.folder, "SN002"), line + "\n");
        }

        /// <summary>
        /// Pumps messages until the condition holds, or for the whole time when it is null.
        /// </summary>
        private void Pump(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A timeout does not fail; the assertion that follows does. A null condition pumps for
            // the whole time so that late messages can arrive.
            while (watch.ElapsedMilliseconds < milliseconds && (condition == null || !condition()))
            {
                Application.DoEvents();
                // The device reader polls every 20 ms.
                System.Threading.Thread.Sleep(10);
            }
        }

        private bool IsStopped()
        {
            return this.DeviceList.Enabled && this.Named("startButton").Enabled && !this.Named("stopButton").Enabled;
        }

        [Fact]
        public void Start_ShowsNumberedDisabledGridAndOpensStopped()
        {
            for (int n = 0; n < 16; n++)
            {
                Assert.Equal(n.ToString(), this.KeyButton(n).Text);
                Assert.False(this.KeyButton(n).Enabled);
            }

            Assert.True(this.IsStopped());
        }

        [Fact]
        public void RequestButton_ListsDevicesBySerialNumber()
        {
            this.ClickRequest();

            // GetItemText shows each item's Key, so this checks the serial numbers in ordinal
            // order.
            Assert.Equal(new[] { "SN001", "SN002" }, this.Combo.Items.Cast<object>().Select(this.Combo.GetItemText));
        }

        [Fact]
        public void RequestButton_MissingFolder_ShowsMessage()
        {
            // Directory.GetFiles throws for a missing folder; exactly one message box is expected.
            Environment.SetEnvironmentVariable("OTD_DEVICE_DIR", Path.Combine(this.folder, "missing"));

            this.ClickRequest();

            Assert.Equal(1, this.boxes);
        }

        [Fact]
        public void StartButton_NothingChosen_StaysStopped()
        {
            this.Named("startButton").PerformClick();
            this.Pump(null, 300);

            Assert.Equal(0, this.boxes);
            Assert.True(this.IsStopped());
        }

        [Fact]
        public void KeyReports_ShowOnGridWhileRunning_AndNotAfterStop()
        {
            this.ClickRequest();
            // Index 1 is SN002.
            this.Combo.SelectedIndex = 1;
            this.Named("startButton").PerformClick();
            this.Pump(() => this.Named("stopButton").Enabled);
            Assert.False(this.DeviceList.Enabled || this.Named("startButton").Enabled);

            this.Append("9 1");
            // The report reaches the button only through the UI thread's messages.
            System.Threading.Thread.Sleep(300);
            Assert.Equal(FlatStyle.Standard, this.KeyButton(9).FlatStyle);
            // Status 1 makes the button Flat; status 0 sets it back to Standard.
            this.Pump(() => this.KeyButton(9).FlatStyle == FlatStyle.Flat);
            Assert.Equal(FlatStyle.Flat, this.KeyButton(9).FlatStyle);
            this.Append("9 0");
            this.Pump(() => this.KeyButton(9).FlatStyle == FlatStyle.Standard);
            Assert.Equal(FlatStyle.Standard, this.KeyButton(9).FlatStyle);

            this.Named("stopButton").PerformClick();
            this.Pump(this.IsStopped);
            Assert.True(this.IsStopped());
            this.Append("9 1");
            // This gives a stray report time to show.
            this.Pump(null, 300);
            Assert.Equal(FlatStyle.Standard, this.KeyButton(9).FlatStyle);
        }

        [Fact]
        public void StartButton_DeviceFileRemoved_ShowsErrorAndStaysStopped()
        {
            this.ClickRequest();
            // The list still holds SN001 as its first, chosen item, so Start opens a file that is
            // gone.
            File.Delete(Path.Combine(this.folder, "SN001"));

            this.Named("startButton").PerformClick();
            this.Pump(() => this.boxes == 1);
            // Extra pumping catches a second box.
            this.Pump(null, 300);

            Assert.Equal(1, this.boxes);
            Assert.True(this.IsStopped());
        }
    }
}
