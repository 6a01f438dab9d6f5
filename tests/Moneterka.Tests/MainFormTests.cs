/*
 * Checks three things: that the main window shows and logs what a read returns, that a clock
 * holding no valid date doesn't stop the read, and that a device name typed in the window is kept
 * per device ID. xUnit builds a new instance for each test, so the constructor gives every test an
 * empty folder of its own as XDG_CONFIG_HOME. Dispose puts the old value back and deletes that
 * folder. DeviceTests also uses Find to reach controls by their designer names.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Pelnenia.Moneterka.Logic;
using Pelnenia.Moneterka.UI;
using Xunit;

namespace Pelnenia.Moneterka.Tests
{
    /// <summary>
    /// The main window against the device stand-in, and the device names it keeps. The names are
    /// written to a folder of the test's own, not to the user's application data.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        readonly string configHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Read before the constructor overrides it; it may be null, and setting null back in
        /// Dispose removes the variable.
        /// </summary>
        readonly string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public MainFormTests()
        {
            Directory.CreateDirectory(configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
            // Recursive, so any files the test wrote are removed with the folder.
            Directory.Delete(configHome, true);
        }

        internal static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches every nested control; with no match, [0] throws IndexOutOfRangeException,
            // and a control of another type makes the cast throw InvalidCastException.
            return (T)parent.Controls.Find(name, true)[0];
        }

        [Fact]
        public void MainWindowShowsTheDeviceItReadsAndLogs()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Find<Button>(form, "btnRead").PerformClick();

                // A second read gives values to compare against what the form shows.
                var conf = SerialCommunication.Serial.ReadDeviceSettings();
                Assert.Equal(conf.IDString, Find<TextBox>(form, "tbId").Text);
                Assert.Equal(conf.ID, (int)Find<NumericUpDown>(form, "nudId").Value);
                Assert.Equal(conf.RTCCalibrationValue, (int)Find<NumericUpDown>(form, "nudRTC").Value);
                Assert.NotEqual(0, Find<DataGridView>(form, "dgvEvents").Rows.Count);
                Assert.Contains("CommandGetEvent successfull", Find<TextBox>(form, "tbLog").Text);
            }
        }

        [Fact]
        public void ReadGoesOnPastAClockThatHoldsNoDate()
        {
            // Month 0, as a clock reports it after a battery loss.
            typeof(SerialCommunication).GetMethod("SendWriteCommand", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(SerialCommunication.Serial,
                    new object[] { CommandTypeSent.CommandSetDate, new byte[] { 1, 1, 0, 0x26, 0, 0, 0 } });
            try
            {
                var conf = SerialCommunication.Serial.ReadDeviceSettings();
                // A month of 0 can't form a date, so CurrentTime falls back to DateTime.MinValue
                // while the other settings still read.
                Assert.Equal(DateTime.MinValue, conf.CurrentTime);
                Assert.InRange(conf.Currency, 1, 3);
                using (var form = new MainForm())
                {
                    form.Show();
                    Find<Button>(form, "btnRead").PerformClick();
                    Assert.Equal(conf.CoinLimit, (int)Find<NumericUpDown>(form, "nudCoinLimit").Value);
                }
            }
            finally
            {
                // Puts the clock back for later tests that expect the current time.
                SerialCommunication.Serial.SetCurrentTime();
            }
        }

        [Fact]
        public void TypedNameIsShownAgainWhenTheDeviceIsRead()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Find<Button>(form, "btnRead").PerformClick();
                Find<TextBox>(form, "tbDeviceName").Text = "Automat przy wejściu";
            }
            // The new form reads the same device ID, so the name can only come from the store and
            // not from the first form.
            using (var form = new MainForm())
            {
                form.Show();
                Find<Button>(form, "btnRead").PerformClick();
                Assert.Equal("Automat przy wejściu", Find<TextBox>(form, "tbDeviceName").Text);
            }
            // The name also lands in NameId.dict under Common.StoragePath.
            Assert.Contains("Automat przy wejściu", File.ReadAllText(Path.Combine(Common.StoragePath, "NameId.dict")));
        }

        [Fact]
        public void NameStoreKeepsOneNameForEachId()
        {
            NameStore.Instance.Add("Pierwsza", "777");
            // A second name for the same ID replaces the first, and an unknown ID gives an empty
            // string.
            NameStore.Instance.Add("Druga", "777");
            Assert.Equal("Druga", NameStore.Instance.Get("777"));
            Assert.Equal("", NameStore.Instance.Get("778"));
        }

        [Fact]
        public void PanelConvertsUnitsAndCurrencyCodes()
        {
            using (var panel = new TopPanel())
            {
                // Currency 0 shows as PLN and comes back as 1; ActionTime 25 shows as 2.5;
                // TotalWorkTime 150 shows as 2.50, that is, divided by 60.
                panel.Set(new DeviceConfiguration
                {
                    CurrentTime = DateTime.Now, Currency = 0, ActionTime = 25, TotalWorkTime = 150
                });
                Assert.Equal(2.5m, Find<NumericUpDown>(panel, "nudActionTime").Value);
                Assert.Equal("PLN", Find<ComboBox>(panel, "cbCurrency").Text);
                // Formatted in the current culture, so the decimal separator matches the one the
                // panel uses.
                Assert.Equal(2.50m.ToString("0.00"), Find<TextBox>(panel, "tbTotalWorkTime").Text);
                var conf = panel.Get();
                Assert.Equal(25, conf.ActionTime);
                Assert.Equal(1, conf.Currency);

                // Currency code 3 maps to USD.
                panel.Set(new DeviceConfiguration { CurrentTime = DateTime.Now, Currency = 3 });
                Assert.Equal("USD", Find<ComboBox>(panel, "cbCurrency").Text);
            }
        }
    }
}
