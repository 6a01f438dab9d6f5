/*
 * Drives the program's serial commands against a connected device and checks each change by
 * reading the settings back through ReadDeviceSettings. All calls go through
 * SerialCommunication.Serial, one shared instance. Two tests reach non-public methods by
 * reflection to put the device into a state no public command makes. SetsTheDeviceId restores the
 * old ID in a finally block, and the clock test ends by setting the clock back to the computer's.
 * TopPanel is used to turn control values into a configuration, so its unit and currency
 * conversions are exercised along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Pelnenia.Moneterka.Logic;
using Pelnenia.Moneterka.UI;
using Xunit;

namespace Pelnenia.Moneterka.Tests
{
    /// <summary>
    /// The device commands, against the device stand-in that stubs/with-device puts on a serial port.
    /// The device keeps its state for the whole run, so each test sets what it reads back.
    /// </summary>
    public class DeviceTests
    {
        static SerialCommunication Serial
        {
            get { return SerialCommunication.Serial; }
        }

        /// <summary>
        /// Every read in these tests goes through here, so a null result fails the test at once
        /// rather than as a NullReferenceException further on.
        /// </summary>
        static DeviceConfiguration Read()
        {
            var conf = Serial.ReadDeviceSettings();
            Assert.NotNull(conf);
            return conf;
        }

        static void AssertNow(DateTime time)
        {
            // Within a minute; records keep no seconds, so one more minute back.
            Assert.InRange(time, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void FindsAndReadsTheDevice()
        {
            var messages = new List<string>();
            // Logger raises OnLogMessage with the message text as the sender, so the handler casts
            // it and keeps every message written during this read.
            EventHandler log = (sender, e) => messages.Add((string)sender);
            Logger.OnLogMessage += log;
            DeviceConfiguration conf;
            try
            {
                conf = Read();
            }
            finally
            {
                // Unsubscribed in finally so a failed read leaves no handler adding to a list that
                // outlives the test.
                Logger.OnLogMessage -= log;
            }

            // 0x0A0B0C splits into the bytes 0x0A, 0x0B and 0x0C, which are 10, 11 and 12 in
            // decimal and begin IDString.
            Assert.Equal(0x0A0B0C, conf.ID);
            Assert.Equal("10 11  12  1  2", conf.IDString);
            AssertNow(conf.CurrentTime);
            // The range allows up to 24 * 60 = 1440 above 1234.
            Assert.InRange(conf.TotalWorkTime, 1234, 1234 + 24 * 60);
            Assert.InRange(conf.CoinLimit, 1, 9999);
            Assert.InRange(conf.Currency, 1, 3);
            // The read's own identity request is the newest record, and the settings come from it.
            var newest = conf.Events[0];
            Assert.Equal("Komputer podłączony", newest.TypeOfEventName);
            AssertNow(newest.Date.Value);
            // Zip pairs each event with the one after it, so all pairs holding means dates never
            // increase down the list; a null Date makes >= false and fails the check.
            Assert.True(conf.Events.Zip(conf.Events.Skip(1), (a, b) => a.Date >= b.Date).All(x => x));
            Assert.Equal(newest.Price, conf.Price);
            Assert.Equal(newest.ActionTime, conf.ActionTime);
            Assert.Equal(newest.IdleTime, conf.IdleTime);
            // The log texts must match what SerialCommunication writes exactly, spelling included.
            Assert.Contains("Sending CommandGetId", messages);
            Assert.Contains("CommandGetTotalWorkTime successfull", messages);
        }

        [Fact]
        public void WrittenSettingsComeBackOnTheNextRead()
        {
            using (var panel = new TopPanel())
            {
                // Runs twice, first checked and then unchecked, so the indicator read back can't
                // be a value the device already held.
                foreach (var indicator in new[] { true, false })
                {
                    // Reloaded on each pass so the controls not set below carry the device's
                    // current values into the save.
                    panel.Set(Read());
                    MainFormTests.Find<NumericUpDown>(panel, "nudPrice").Value = 3.75m;
                    // Index 1 comes back as Currency 2 because the combo index is one below the
                    // currency code.
                    MainFormTests.Find<ComboBox>(panel, "cbCurrency").SelectedIndex = 1;
                    MainFormTests.Find<NumericUpDown>(panel, "nudCoinLimit").Value = 1234;
                    MainFormTests.Find<CheckBox>(panel, "cbCoinIndicator").Checked = indicator;
                    // 1.7 comes back as ActionTime 17, so the panel shows the stored value divided
                    // by ten.
                    MainFormTests.Find<NumericUpDown>(panel, "nudActionTime").Value = 1.7m;
                    MainFormTests.Find<NumericUpDown>(panel, "nudIdleTime").Value = 45;
                    Assert.True(Serial.SaveDeviceSettings(panel.Get()));

                    var conf = Read();
                    Assert.Equal(3.75m, conf.Price);
                    Assert.Equal(2, conf.Currency);
                    Assert.Equal(1234, conf.CoinLimit);
                    Assert.Equal(indicator, conf.CoinCountIndicator);
                    Assert.Equal(17, conf.ActionTime);
                    Assert.Equal(45, conf.IdleTime);
                }
            }
        }

        [Fact]
        public void SetsTheDeviceClockToTheComputers()
        {
            // The clock is put three days back first, through the program's own date write, so
            // that only SetCurrentTime can bring it back.
            typeof(SerialCommunication).GetMethod("SetDate", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Serial, new object[] { DateTime.Now.AddDays(-3) });
            // Being more than two days behind proves the write landed before SetCurrentTime is
            // tried.
            Assert.True(Read().CurrentTime < DateTime.Now.AddDays(-2));

            Serial.SetCurrentTime();
            AssertNow(Read().CurrentTime);
        }

        [Fact]
        public void CalibratesTheRtcWithItsSign()
        {
            // A negative value and then a positive one show that the sign survives the write and
            // the read.
            Assert.True(Serial.SetRTC(-7));
            Assert.Equal(-7, Read().RTCCalibrationValue);
            Assert.True(Serial.SetRTC(31));
            Assert.Equal(31, Read().RTCCalibrationValue);
        }

        [Fact]
        public void SetsTheDeviceId()
        {
            var old = Read().ID;
            try
            {
                Assert.True(Serial.SetDeviceID(0x123456));
                var conf = Read();
                Assert.Equal(0x123456, conf.ID);
                // 0x123456 splits into 0x12, 0x34 and 0x56, which are 18, 52 and 86 in decimal.
                Assert.StartsWith("18 52  86", conf.IDString);
            }
            finally
            {
                // Restored even when an assertion fails, since FindsAndReadsTheDevice expects the
                // ID 0x0A0B0C.
                Serial.SetDeviceID(old);
            }
        }

        [Fact]
        public void ResetsTheEventList()
        {
            Assert.True(Serial.ResetEventList());
            var events = Read().Events;
            // The reset record sits second because the read's own identity request adds the newer
            // first one.
            Assert.Equal(new[] { "Komputer podłączony", "Kasowanie listy zdarzeń" },
                events.Select(e => e.TypeOfEventName));
        }

        [Fact]
        public void ResetsTheCoinCounter()
        {
            Assert.True(Serial.ResetCoinCount());
            var events = Read().Events;
            // Index 1, because index 0 is the record the read itself adds.
            Assert.Equal("Kasowanie licznika monet", events[1].TypeOfEventName);
            var newest = events[0];
            // The read's record comes after the reset, so its total and every per-coin count must
            // add up to zero.
            Assert.Equal(0, newest.CoinTotalCount + newest.CointCount1 + newest.CointCount2 + newest.CointCount3
                            + newest.CointCount4 + newest.CointCount5 + newest.CointCount6 + newest.CointCountOther);
        }

        [Fact]
        public void FactoryResetClearsTheListAndTheSettings()
        {
            // Price and limit are set to values the reset must change, so the NotEqual checks
            // below can show that change.
            var conf = Read();
            conf.Price = 9.99m;
            conf.CoinLimit = 9999;
            Assert.True(Serial.SaveDeviceSettings(conf));

            Assert.True(Serial.FactoryReset());
            conf = Read();
            // Only the read's own record is left after the list is cleared.
            Assert.Single(conf.Events);
            Assert.NotEqual(9.99m, conf.Price);
            Assert.NotEqual(9999, conf.CoinLimit);
        }

        [Fact]
        public void SavedConfigurationLoadsBackWithItsEvents()
        {
            // GetTempFileName creates an empty file, and the finally block deletes it however the
            // test ends.
            var path = Path.GetTempFileName();
            try
            {
                var conf = Read();
                using (var panel = new TopPanel())
                {
                    panel.Set(conf);
                    // Saved from panel.Get() rather than from conf, so the round trip also covers
                    // the panel's conversions.
                    panel.Get().Save(path);
                }
                var loaded = DeviceConfiguration.Load(path);

                Assert.Equal(conf.IDString, loaded.IDString);
                Assert.Equal(conf.CurrentTime, loaded.CurrentTime);
                Assert.Equal(conf.Price, loaded.Price);
                Assert.Equal(conf.Currency, loaded.Currency);
                Assert.Equal(conf.CoinLimit, loaded.CoinLimit);
                Assert.Equal(conf.CoinCountIndicator, loaded.CoinCountIndicator);
                Assert.Equal(conf.ActionTime, loaded.ActionTime);
                Assert.Equal(conf.IdleTime, loaded.IdleTime);
                Assert.Equal(conf.TotalWorkTime, loaded.TotalWorkTime);
                Assert.Equal(conf.RTCCalibrationValue, loaded.RTCCalibrationValue);
                // Tuples compare element by element, so the lists match only when every event's
                // date, name, price and sum agree in the same order.
                Assert.Equal(conf.Events.Select(e => Tuple.Create(e.Date, e.TypeOfEventName, e.Price, e.MoneySum)),
                    loaded.Events.Select(e => Tuple.Create(e.Date, e.TypeOfEventName, e.Price, e.MoneySum)));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
