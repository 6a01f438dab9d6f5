// Device stand-in, not part of the program: plays the coin controller on a pseudo-terminal so that
// the program's own serial code finds it by its probe and every device job runs here. It keeps a
// plain state, answers each 8-byte frame from it, and changes it on every write. Run it through
// stubs/with-device; it stops, and removes its port, when its standard input ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Pelnenia.Moneterka.DeviceStandIn
{
    static class Program
    {
        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);

        [DllImport("libc")]
        static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        static extern int tcsetattr(int fd, int action, byte[] termios);

        [DllImport("libc")]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        static extern int symlink(string target, string path);

        [DllImport("libc")]
        static extern int access(string path, int mode);

        static int Main()
        {
            int master, slave;
            var name = new byte[256];
            if (openpty(out master, out slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                Console.Error.WriteLine("openpty failed: " + Marshal.GetLastWin32Error());
                return 1;
            }
            // Raw mode, so that no byte of a frame is echoed or translated. The stand-in keeps the
            // slave open, so the mode stays while the program opens and closes its port.
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            var target = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            var link = LinkPort(target);
            var thread = new Thread(() => Serve(master, new Device())) { IsBackground = true };
            thread.Start();
            Console.WriteLine(link);
            Console.Out.Flush();
            Console.In.ReadToEnd();
            File.Delete(link);
            return 0;
        }

        /// <summary>
        /// Links the pseudo-terminal at the first free /dev/ttyUSB name. A link whose target is
        /// gone was left by an interrupted run and is removed first.
        /// </summary>
        static string LinkPort(string target)
        {
            for (var n = 0; n < 100; n++)
            {
                var link = "/dev/ttyUSB" + n;
                if (symlink(target, link) == 0) return link;
                // A name that is taken but leads nowhere is a dangling link.
                if (access(link, 0) != 0)
                {
                    File.Delete(link);
                    if (symlink(target, link) == 0) return link;
                }
            }
            throw new IOException("No free /dev/ttyUSB name");
        }

        static void Serve(int master, Device device)
        {
            var received = new List<byte>();
            var buffer = new byte[512];
            while (true)
            {
                var count = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                for (var i = 0; i < count; i++) received.Add(buffer[i]);
                while (received.Count >= 8)
                {
                    var reply = device.Answer(received.GetRange(0, 8).ToArray());
                    received.RemoveRange(0, 8);
                    if (reply != null) write(master, reply, (IntPtr)reply.Length);
                }
            }
        }
    }

    /// <summary>
    /// The controller's state: identity, clock, settings, counters and up to 16 records, newest
    /// first.
    /// </summary>
    class Device
    {
        const byte PowerFailure = 1, DoorOpen = 2, MoneyCounterOpen = 3, CoinCountReset = 4, PCConnected = 5,
            EventListReset = 6;

        /// <summary>
        /// Per-frame offset table, indexed by a frame's last byte (and by the last byte of each
        /// 32-byte event block), as the program's frame layout has it.
        /// </summary>
        readonly byte[] code = new byte[32];
        readonly Random random = new Random();
        readonly DateTime started = DateTime.Now;
        readonly List<byte[]> records = new List<byte[]>();

        int id = 0x0A0B0C;
        int firmware = 0x0102;
        TimeSpan clockOffset = TimeSpan.Zero;
        // Day, month and year as written when they make no date (month 0, as after a battery
        // loss); the clock reports them until a valid date is written.
        byte[] heldDate;
        byte indicator, currency, rtc, actionTime, idleTime, price, priceHundredths;
        int coinLimit;
        // Money in the box in hundredths, and the coin counters: total, 1 to 6, other.
        int moneySum = 12550;
        readonly int[] coins = { 60, 20, 15, 10, 8, 5, 2, 0 };
        byte temperature = 120;

        public Device()
        {
            FactorySettings();
            AddRecord(PowerFailure, Clock.AddHours(-3));
            AddRecord(DoorOpen, Clock.AddHours(-2));
            AddRecord(MoneyCounterOpen, Clock.AddHours(-1));
        }

        DateTime Clock
        {
            get { return DateTime.Now + clockOffset; }
        }

        void FactorySettings()
        {
            price = 2;
            priceHundredths = 50;
            currency = 1;
            coinLimit = 500;
            indicator = 0;
            actionTime = 25;
            idleTime = 30;
            rtc = 0x20;
        }

        static byte ToBcd(int value)
        {
            return (byte)(((value / 10) << 4) | (value % 10));
        }

        static int FromBcd(byte value)
        {
            return (value >> 4) * 10 + (value & 0x0F);
        }

        static byte Weekday(DateTime time)
        {
            return (byte)(time.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)time.DayOfWeek);
        }

        void AddRecord(byte type, DateTime time)
        {
            var record = new byte[32];
            record[0] = ToBcd(time.Minute);
            record[1] = ToBcd(time.Hour);
            record[2] = Weekday(time);
            record[3] = ToBcd(time.Day);
            record[4] = ToBcd(time.Month);
            record[5] = ToBcd(time.Year - 2000);
            record[6] = actionTime;
            record[7] = idleTime;
            record[8] = price;
            record[9] = priceHundredths;
            record[10] = (byte)(moneySum / 100 >> 8);
            record[11] = (byte)(moneySum / 100);
            record[12] = (byte)(moneySum % 100);
            for (var i = 0; i < coins.Length; i++)
            {
                record[13 + 2 * i] = (byte)(coins[i] >> 8);
                record[14 + 2 * i] = (byte)coins[i];
            }
            record[29] = temperature;
            record[30] = type;
            records.Insert(0, record);
            if (records.Count > 16) records.RemoveAt(16);
        }

        /// <summary>
        /// Offsets all but the last byte of a block by the table entry its last byte picks; sign
        /// -1 removes the offset.
        /// </summary>
        void Offset(byte[] block, int start, int length, int sign)
        {
            var offset = code[block[start + length - 1] % code.Length];
            for (var i = start; i < start + length - 1; i++) block[i] = (byte)(block[i] + sign * offset);
        }

        byte[] Reply(params int[] payload)
        {
            var reply = new byte[8];
            for (var i = 0; i < payload.Length; i++) reply[i] = (byte)payload[i];
            reply[7] = (byte)random.Next(code.Length);
            Offset(reply, 0, 8, 1);
            return reply;
        }

        byte[] Events()
        {
            var reply = new byte[512];
            for (var i = 0; i < 16; i++)
            {
                if (i < records.Count) Array.Copy(records[i], 0, reply, 32 * i, 31);
                else for (var j = 0; j < 31; j++) reply[32 * i + j] = 0xFF;
                reply[32 * i + 31] = (byte)random.Next(code.Length);
                Offset(reply, 32 * i, 32, 1);
            }
            return reply;
        }

        /// <summary>
        /// The reply to one frame, or null for a frame it does not know. A write's payload starts
        /// at byte 1.
        /// </summary>
        public byte[] Answer(byte[] frame)
        {
            Offset(frame, 0, 8, -1);
            var clock = Clock;
            switch (frame[0])
            {
                case 0x06:
                    AddRecord(PCConnected, clock);
                    return Reply(0xFF, 0xAC, id >> 16, id >> 8, id, firmware >> 8, firmware);
                case 0x0B:
                    var date = heldDate ?? new[] { ToBcd(clock.Day), ToBcd(clock.Month), ToBcd(clock.Year - 2000) };
                    return Reply(ToBcd(clock.Second), ToBcd(clock.Minute), ToBcd(clock.Hour), Weekday(clock),
                        date[0], date[1], date[2]);
                case 0x0C:
                    return Reply(indicator, currency, coinLimit >> 8, coinLimit);
                case 0x0F:
                    var minutes = 1234 + (int)(DateTime.Now - started).TotalMinutes;
                    return Reply(minutes >> 16, minutes >> 8, minutes, rtc);
                case 0x01:
                    return Events();
                case 0x02:
                    clockOffset = clock.Date.Add(new TimeSpan(FromBcd(frame[3]), FromBcd(frame[2]), FromBcd(frame[1])))
                        - DateTime.Now;
                    break;
                case 0x03:
                    heldDate = null;
                    try
                    {
                        clockOffset = new DateTime(FromBcd(frame[4]) + 2000, FromBcd(frame[3]), FromBcd(frame[2]))
                            .Add(clock.TimeOfDay) - DateTime.Now;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        heldDate = new[] { frame[2], frame[3], frame[4] };
                    }
                    break;
                case 0x04:
                    actionTime = frame[1];
                    break;
                case 0x05:
                    price = frame[1];
                    priceHundredths = frame[2];
                    break;
                case 0x07:
                    rtc = (byte)(frame[1] & 0x3F);
                    break;
                case 0x08:
                    coinLimit = (frame[1] << 8) + frame[2];
                    break;
                case 0x09:
                    currency = frame[1];
                    break;
                case 0x0A:
                    Array.Clear(coins, 0, coins.Length);
                    AddRecord(CoinCountReset, clock);
                    break;
                case 0x0D:
                    indicator = frame[1];
                    break;
                case 0x0E:
                    id = (frame[1] << 16) + (frame[2] << 8) + frame[3];
                    break;
                case 0x10:
                    records.Clear();
                    AddRecord(EventListReset, clock);
                    break;
                case 0x11:
                    FactorySettings();
                    records.Clear();
                    break;
                case 0x12:
                    idleTime = frame[1];
                    break;
                default:
                    return null;
            }
            return Reply(0xCA);
        }
    }
}
