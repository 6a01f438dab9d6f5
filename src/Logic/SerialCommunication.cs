/*
 * Talks to the device over a serial port. InitializePort finds the port by sending an ID request
 * to each port name and keeping the first one that replies with the 0xFF 0xAC header; every read
 * and write calls it again, so the cached port is either reused or the scan is rerun. Each request
 * is an 8-byte frame holding a command byte, a payload and a last byte that picks an entry from
 * the code table, which Encode adds to the other bytes and Decode removes. Read methods fill a
 * DeviceConfiguration from the replies, and write methods return whether a reply of the expected
 * length came back. All waiting is done with blocking sleeps on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace Pelnenia.Moneterka.Logic
{
    public class SerialCommunication
    {
        private static SerialCommunication serial = null;
        /// <summary>
        /// Lazily creates one shared instance on first access; the open port stays in that instance
        /// between calls.
        /// </summary>
        public static SerialCommunication Serial
        {
            get
            {
                if (serial == null) serial = new SerialCommunication();
                return serial;
            }
        }

        /// <summary>
        /// Number of polling waits before reading: 1 ms steps when probing, about 50 ms in all, and
        /// 100 ms steps for commands, about 5 s.
        /// </summary>
        readonly int responseDelay = 50;
        /// <summary>
        /// The port that answered the probe; it stays open until a failed DiscardInBuffer call
        /// drops it.
        /// </summary>
        private SerialPort serialPort = null;
        /// <summary>
        /// Offset table indexed by a frame's last byte; the indexes 0–30 from Random.Next(31) stay
        /// inside its 32 entries.
        /// </summary>
        private byte[] code = new byte[]
        {
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
        };

        #region InitializePort
        internal bool InitializePort()
        {
            // The test is on the static instance, not on the port; when serialPort is null,
            // DiscardInBuffer throws and the catch leaves the port null, so the scan runs.
            if (serial != null)
            {
                try
                {
                    // Clearing stale input also tests the cached port: if it throws, the port is
                    // closed and dropped, and the scan runs again.
                    serialPort.DiscardInBuffer();
                }
                catch
                {
                    try
                    {
                        serialPort.Close();
                    }
                    catch
                    { }
                    serialPort = null;
                }
            }
            if (serialPort == null)
            {
                // Ports are tried in the order GetPortNames returns them; the first one giving a
                // valid reply is kept, and the others are closed.
                foreach (var port in SerialPort.GetPortNames())
                {
                    var serialPortTest = new SerialPort(port);
                    serialPortTest.ReadBufferSize = 1024 * 1024;
                    serialPortTest.BaudRate = 9600;
                    // A Read that gets no byte within this 5 s timeout throws, which sends the
                    // port to the catch below, where it is closed.
                    serialPortTest.ReadTimeout = 5000;
                    serialPortTest.WriteTimeout = 5000;
                    serialPortTest.Parity = Parity.None;
                    serialPortTest.StopBits = StopBits.One;
                    try
                    {
                        Common.DebugMsg(string.Format("Trying port {0} speed {1}", port, serialPortTest.BaudRate));
                        serialPortTest.Open();
                        var bytes = GetCommandBytes(CommandTypeSent.CommandGetId);
                        serialPortTest.Write(bytes, 0, bytes.Length);
                        var receivedBytes = new Byte[bytes.Length];
                        int i = 0;
                        while (serialPortTest.BytesToWrite > 0) Thread.Sleep(1);

                        int delay = responseDelay;
                        while (serialPortTest.BytesToRead < receivedBytes.Length && delay > 0)
                        {
                            delay--;
                            Thread.Sleep(1);
                        }
                        // Read returns what has arrived, possibly fewer than 8 bytes; the length
                        // check below rejects a short reply.
                        i = serialPortTest.Read(receivedBytes, 0, receivedBytes.Length);
                        Decode(receivedBytes);
                        // The header is tested after Decode has changed every byte except the
                        // last.
                        if (i == receivedBytes.Length && receivedBytes[0] == 0xFF && receivedBytes[1] == 0xAC)
                        {
                            Common.DebugMsg("Response correct");
                            this.serialPort = serialPortTest;
                            return true;
                        }
                        else
                        {
                            Common.DebugMsg("Response incorrect");
                            Common.DebugMsg(Encoding.Default.GetString(receivedBytes));
                            try
                            {
                                serialPortTest.Close();
                            }
                            catch
                            { }
                        }
                    }
                    catch (Exception e)
                    {
                        Common.DebugMsg("Opening port failed " + e.ToString());
                        try
                        {
                            serialPortTest.Close();
                        }
                        catch
                        { }
                    }
                }
            }
            else
            {
                Common.DebugMsg("Port opened!!!");
                return true;
            }
            // Reached when there is no port name or no port gave a valid reply.
            return false;
        }
        #endregion

        #region Read data
        internal DeviceConfiguration ReadDeviceSettings()
        {
            
            // Each Get call below checks the port again, and a failed call leaves its fields at
            // their defaults instead of stopping the read, so null means only that no port was
            // found at this first check.
            if (InitializePort())
            {
                var config = new DeviceConfiguration();
                GetId(config);
                // Besides the events, this sets ActionTime, IdleTime and Price from the newest
                // record; nothing else here reads those three fields.
                GetEvents(config);
                GetDateTime(config);
                GetCurrency(config);
                GetTotalWorkTime(config);
                return config;
            }
            return null;
        }

        internal bool SaveDeviceSettings(DeviceConfiguration devConf)
        {
            if (InitializePort())
            {
                // The bool &= operator does not short-circuit, so all six writes are sent even
                // after one fails, and true is returned only when every one succeeds.
                bool ret = true;
                ret &= SetCurrency(devConf.Currency);
                ret &= SetPrice(devConf.Price);
                ret &= SetCointLimit(devConf.CoinLimit);
                ret &= SetCointCountIndicater(devConf.CoinCountIndicator);
                ret &= SetIdleTime(devConf.IdleTime);
                ret &= SetActionTime(devConf.ActionTime);
                return ret;
            }
            return false;
        }

        internal void SetCurrentTime()
        {
            // Date and time go out as two commands, each reading the clock separately, and their
            // results are ignored.
            SetDate(DateTime.Now);
            SetTime(DateTime.Now);
        }

        internal void GetTotalWorkTime(DeviceConfiguration devConf)
        {
            var result = SendReadCommand(CommandTypeSent.CommandGetTotalWorkTime);
            if (result != null)
            {
                // Bytes 0–2 form a big-endian 24-bit count: 0x00, 0x01, 0x2C give 300.
                devConf.TotalWorkTime = (result[0] << 16) + (result[1] << 8) + result[2];
                // Bits 0–4 of byte 3 hold the magnitude and bit 5 the sign, with the bit set
                // meaning positive: 0x25 gives +5 and 0x05 gives -5, mirroring SetRTC.
                devConf.RTCCalibrationValue = (result[3] & 0x1F);
                if ((result[3] & 0x20) == 0x00)
                {
                    devConf.RTCCalibrationValue = -devConf.RTCCalibrationValue;
                }
            }
        }

        internal void GetId(DeviceConfiguration devConf)
        {
            var result = SendReadCommand(CommandTypeSent.CommandGetId);
            if (result != null)
            {
                // Bytes 0–1 are the 0xFF 0xAC header; bytes 2–4 form the 24-bit ID (01 02 03 gives
                // 0x010203 = 66051), and bytes 5–6 the firmware value that IDString shows.
                devConf.ID = (result[2] << 16) + (result[3] << 8) + result[4];
                devConf.FirmwareVersion = (result[5] << 8) + result[6];
            }
        }

        /// <summary>
        /// Subtracts the table entry chosen by the last byte from every other byte, wrapping modulo
        /// 256; the last byte itself is left as it is.
        /// </summary>
        private void Decode(byte[] input)
        {
            for (var i = 0; i < input.Length - 1; i++) input[i] -= code[input.Last()];
        }

        private void Encode(byte[] input)
        {
            // Adds the same table entry with the same wrapping, so Decode applied to the result,
            // whose last byte is unchanged, gives back the original frame.
            for (var i = 0; i < input.Length - 1; i++) input[i] += code[input.Last()];
        }

        void GetEvents(DeviceConfiguration devConf)
        {
            var result = SendReadCommand(CommandTypeSent.CommandGetEvent);
            // A non-null reply can only be the verified 512-byte dump, already decoded block by
            // block into sixteen 32-byte records; if the read fails, Events keeps its previous
            // array, which for a new configuration is sixteen null slots.
            if (result != null && result.Length == CommandTypeTools.ExpectedResponseLength(CommandTypeSent.CommandGetEvent))
            {
                List<Event> events = new List<Event>();
                for (int i = 0; i < 16; i++)
                {
                    var deviceEvent = new Event(result.Skip(32 * i).Take(32).ToArray());
                    if (!deviceEvent.IsEmpty) events.Add(deviceEvent);
                }
                // Sorting newest first makes Events[0] the most recent record, whose settings
                // stand in for the device's current ones below.
                devConf.Events = events.OrderByDescending(e => e.Date).ToArray();
                if (devConf.Events.Length > 0)
                {
                    devConf.ActionTime = devConf.Events[0].ActionTime;
                    devConf.IdleTime = devConf.Events[0].IdleTime;
                    devConf.Price = devConf.Events[0].Price;
                }

            }
        }

        private void GetDateTime(DeviceConfiguration devConf)
        {
            var result = SendReadCommand(CommandTypeSent.CommandGetDateTime);
            if (result != null)
            {
                // Reply layout: byte 0 holds seconds, 1 minutes, 2 hours, 4 day, 5 month and 6
                // year, and byte 3 is not read; the tens fields use 3, 2 or 1 bits to fit each
                // range.
                var year = Common.FromBCD(result[6], 0, 4) + Common.FromBCD(result[6], 4, 4) * 10 + 2000;
                var month = Common.FromBCD(result[5], 0, 4) + Common.FromBCD(result[5], 4, 1) * 10;
                var day = Common.FromBCD(result[4], 0, 4) + Common.FromBCD(result[4], 4, 2) * 10;
                var hour = Common.FromBCD(result[2], 0, 4) + Common.FromBCD(result[2], 4, 2) * 10;
                var minute = Common.FromBCD(result[1], 0, 4) + Common.FromBCD(result[1], 4, 3) * 10;
                var second = Common.FromBCD(result[0], 0, 4) + Common.FromBCD(result[0], 4, 3) * 10;
                // An out-of-range BCD value (for example month 0 after a battery loss) makes
                // DateTime throw; the clock is then left at its default and the read goes on.
                try
                {
                    devConf.CurrentTime = new DateTime(year, month, day, hour, minute, second);
                }
                catch (ArgumentOutOfRangeException)
                { }
            }
        }

        private void GetCurrency(DeviceConfiguration devConf)
        {
            var result = SendReadCommand(CommandTypeSent.CommandGetCurrency);
            if (result != null)
            {
                // A value of 1 means the indicator is off; SetCointCountIndicater writes the same
                // inverted encoding.
                devConf.CoinCountIndicator = !(result[0] == 1);
                devConf.Currency = result[1];
                // The coin limit is big-endian: 0x03, 0xE8 gives 1000.
                devConf.CoinLimit = (result[2] << 8) + result[3];
            }
        }


        private bool SetTime(DateTime dt)
        {
            // The payload is seven bytes to match the copy in SendWriteCommand; only the first
            // three carry seconds, minutes and hours, each passed through Common.ToBCD.
            var toSend = new byte[7];
            toSend[0] = Common.ToBCD((byte)dt.Second);
            toSend[1] = Common.ToBCD((byte)dt.Minute);
            toSend[2] = Common.ToBCD((byte)dt.Hour);
            return SendWriteCommand(CommandTypeSent.CommandSetTime, toSend);
        }

        private bool SetDate(DateTime dt)
        {
            var toSend = new byte[7];
            toSend[0] = Common.ToBCD((byte)dt.DayOfWeek);
            // DayOfWeek gives 0 for Sunday, which is sent as 7, so Monday to Sunday become 1 to 7.
            if (toSend[0] == 0) toSend[0] += 7;
            toSend[1] = Common.ToBCD((byte)dt.Day);
            toSend[2] = Common.ToBCD((byte)dt.Month);
            // Only two year digits are sent; GetDateTime adds 2000 back.
            toSend[3] = Common.ToBCD((byte)(dt.Year - 2000));
            return SendWriteCommand(CommandTypeSent.CommandSetDate, toSend);
        }

        private bool SetPrice(decimal price)
        {
            var toSend = new byte[7];
            toSend[0] = (byte)(int)price;
            // Cents are truncated, so 2.509 gives 250 % 100 = 50; a whole part above 255 wraps in
            // the byte cast.
            toSend[1] = (byte)((int)(100 * price) % 100);
            return SendWriteCommand(CommandTypeSent.CommandSetPrice,toSend);
        }

        internal bool SetRTC(int calibrationValue)
        {
            var toSend = new byte[7];
            // The magnitude is masked to 5 bits, so values past 31 wrap (33 sends 1), and bit 5
            // marks a non-negative value.
            toSend[0] = (byte)((Math.Abs(calibrationValue) & 0x1F) | (calibrationValue < 0 ? 0x00 : 0x20));
            // Adding 0x40 sets bit 6, which GetTotalWorkTime does not read back; -3 becomes 0x43
            // and 3 becomes 0x63.
            toSend[0] += 0x40;
            return SendWriteCommand(CommandTypeSent.CommandCalibrateRTC, toSend);
        }

        private bool SetCointLimit(int maxCoins)
        {
            var toSend = new byte[7];
            // Sent big-endian in two bytes; bits above the low 16 are dropped.
            toSend[0] = (byte)((maxCoins >> 8) & 0xFF);
            toSend[1] = (byte)(maxCoins);
            return SendWriteCommand(CommandTypeSent.CommandSetCoinLimit, toSend);
        }

        private bool SetCurrency(int currency)
        {
            var toSend = new byte[7];
            toSend[0] = (byte)currency;
            return SendWriteCommand(CommandTypeSent.CommandSetCurrency, toSend);
        }

        private bool ResetCointCount()
        {
            var toSend = new byte[7];
            // The reset commands carry an all-zero payload, so only the command byte and the
            // random last byte vary.
            return SendWriteCommand(CommandTypeSent.CommandResetCoinCount, toSend);
        }

        private bool SetCointCountIndicater(bool indicator)
        {
            var toSend = new byte[7];
            // True is sent as 0 and false as 1, the inverse that GetCurrency decodes.
            toSend[0] = (byte)(indicator ? 0x00 : 0x01);
            return SendWriteCommand(CommandTypeSent.CommandSetCoinIndicator, toSend);
        }

        internal bool SetDeviceID(int id)
        {
            var toSend = new byte[7];
            // The 24-bit ID goes out in three big-endian bytes, and any higher bits are dropped.
            toSend[0] = (byte)(id >> 16);
            toSend[1] = (byte)(id >> 8);
            toSend[2] = (byte)(id);
            return SendWriteCommand(CommandTypeSent.CommandSetID, toSend);
        }

        private bool SetFactoryReset()
        {
            var toSend = new byte[7];
            return SendWriteCommand(CommandTypeSent.CommandFactoryReset, toSend);
        }

        private bool SetIdleTime(int idleTimeSeconds)
        {
            var toSend = new byte[7];
            // Only the low byte is sent, so 300 goes out as 44.
            toSend[0] = (byte)idleTimeSeconds;
            return SendWriteCommand(CommandTypeSent.CommandSetIdleTime, toSend);
        }

        private bool SetActionTime(int actionTime100ms)
        {
            var toSend = new byte[7];
            // Same single-byte limit as SetIdleTime.
            toSend[0] = (byte)actionTime100ms;
            return SendWriteCommand(CommandTypeSent.CommandSetActionTime, toSend);
        }

        internal bool ResetEventList()
        {
            var toSend = new byte[7];
            // As with the other writes, success means only that an 8-byte reply arrived.
            return SendWriteCommand(CommandTypeSent.CommandResetEventList, toSend);
        }

        internal bool FactoryReset()
        {
            var toSend = new byte[7];
            return SendWriteCommand(CommandTypeSent.CommandFactoryReset, toSend);
        }

        internal bool ResetCoinCount()
        {
            var toSend = new byte[7];
            return SendWriteCommand(CommandTypeSent.CommandResetCoinCount, toSend);
        }

        private bool SendWriteCommand(CommandTypeSent command, byte[] data)
        {
            if (InitializePort())
            {
                try
                {
                    var input = new byte[8];
                    input[0] = (byte)command;
                    // Copies seven payload bytes into indexes 1–7; index 7 is then overwritten by
                    // the table index, so the payload's last byte is never sent, and data shorter
                    // than seven bytes throws into the catch.
                    Array.Copy(data, 0, input, 1, 7);
                    var rand = new Random();
                    // A random index from 0 to 30 picks the table entry that Encode adds to the
                    // first seven bytes.
                    input[7] = (byte)rand.Next(31);
                    Encode(input);

                    Logger.LogMessage("Sending command " + command);
                    serialPort.Write(input, 0, input.Length);
                    var receivedBytes = new Byte[CommandTypeTools.ExpectedResponseLength(command)];
                    int delay = responseDelay;
                    // Polls up to 50 times at 100 ms, about 5 s, for the expected number of bytes;
                    // a reply that arrives sooner ends the wait early.
                    while (serialPort.BytesToRead < receivedBytes.Length && delay > 0)
                    {
                        delay--;
                        Thread.Sleep(100);
                    }
                    // Read may return fewer bytes than requested; the array is cut to that count
                    // so VerifyTransmission judges the real length.
                    int count = serialPort.Read(receivedBytes, 0, receivedBytes.Length);
                    receivedBytes = receivedBytes.Take(count).ToArray();
                    if (VerifyTransmission(command, receivedBytes))
                    {
                        // The decoded reply is not used; success depends only on verification.
                        receivedBytes = DecodeTransmission(receivedBytes);
                        Logger.LogMessage(command + " successfull");
                        return true;
                    }
                    else
                    {
                        Logger.LogMessage("Verification failed");
                    }
                }
                catch (Exception e)
                {
                    Logger.LogMessage("Exception sending command " + e.ToString());
                }
            }
            return false;
        }

        private byte[] SendReadCommand(CommandTypeSent command)
        {
            if (InitializePort())
            {
                try
                {
                    // Read requests carry an all-zero payload, so only the command byte selects
                    // what the device returns.
                    var input = GetCommandBytes(command);

                    Logger.LogMessage("Sending " + command);
                    serialPort.Write(input, 0, input.Length);
                    var receivedBytes = new Byte[CommandTypeTools.ExpectedResponseLength(command)];
                    int delay = responseDelay;
                    while (serialPort.BytesToRead < receivedBytes.Length && delay > 0)
                    {
                        delay--;
                        Thread.Sleep(100);
                    }
                    int count = serialPort.Read(receivedBytes, 0, receivedBytes.Length);
                    receivedBytes = receivedBytes.Take(count).ToArray();
                    if (VerifyTransmission(command, receivedBytes))
                    {
                        receivedBytes = DecodeTransmission(receivedBytes);
                        Logger.LogMessage(command + " successfull");
                        return receivedBytes;
                    }
                    else
                    {
                        Logger.LogMessage("Verification failed");
                    }
                }
                catch (Exception e)
                {
                    Logger.LogMessage("Exception sending command " + e.ToString());
                }
            }
            // Null covers no port, a failed check and any exception; callers then leave their
            // fields untouched.
            return null;
        }

        private byte[] DecodeTransmission(byte[] receivedBytes)
        {
            // An event dump is 16 blocks of 32 bytes, each with its own table index in its last
            // byte, so each block is decoded on its own.
            if (receivedBytes.Length == 512)
            {
                var list = new List<byte>();
                for (var i = 0; i < 512; i += 32)
                {
                    var block = receivedBytes.Skip(i).Take(32).ToArray();
                    Decode(block);
                    list.AddRange(block);
                }
                return list.ToArray();
            }
            else
            {
                Decode(receivedBytes);
                return receivedBytes;
            }
           
        }

        private bool VerifyTransmission(CommandTypeSent command, byte[] receivedBytes)
        {
            if (command == CommandTypeSent.CommandGetId)
            {
                // This runs on the raw reply, which is still encoded: the ID reply must have its
                // expected length and start with 0xFF 0xAC.
                return receivedBytes.Length == CommandTypeTools.ExpectedResponseLength(command) && receivedBytes[0] == 0xFF && receivedBytes[1] == 0xAC;
            }
            else if (command == CommandTypeSent.CommandGetEvent)
            {
                // Only a full 512-byte event dump passes; any other length falls through to false.
                if (receivedBytes.Length == 512) return true;
            }
            else if (receivedBytes.Length == 8)
            {
                // Every other command is accepted on its 8-byte length alone, whatever the
                // content.
                return true;
            }

            return false;
        }

        private byte[] GetCommandBytes(CommandTypeSent command)
        {
            var rand = new Random();
            var input = new byte[8];
            input[0] = (byte)command;
            // Builds the same encoded 8-byte frame as SendWriteCommand, but with no payload.
            input[7] = (byte)rand.Next(31);
            Encode(input);
            return input;
        }
        #endregion
    }
}
