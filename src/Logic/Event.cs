/*
 * Wraps one 32-byte event record from the device and decodes its fields when they are read: a BCD
 * timestamp in bytes 0–5, settings and money totals, big-endian coin counters, a board temperature
 * and an event-type code in byte 30. The raw bytes are the only state, and SerializableData
 * exposes them as Base64 so XmlSerializer can store and restore a record.
 */
using System;

namespace Pelnenia.Moneterka.Logic
{
    /// <summary>
    /// Values are the codes found in byte 30 of a record.
    /// </summary>
    public enum EventType : int
    {
        PowerFailure = 1,
        DoorOpen = 2,
        MoneyCounterOpen = 3,
        CoinCountReset = 4,
        PCConnected = 5,
        EventListReset = 6,
    }

    public class Event
    {
        public Event()
        {

        }
        public Event(byte[] data)
        {
            // Any other length is ignored and the record keeps its zero-filled 32-byte buffer.
            if (data.Length == 32) this.data = data;
        }

        public string SerializableData
        {
            get { return Convert.ToBase64String(data); }
            set { data = Convert.FromBase64String(value); }

        }
        byte[] data = new byte[32];

        #region Parsowane dane
        int Minutes
        {
            get
            {
                // The call with arguments 0, 4 gives the units and the call with 4, 3 gives the
                // tens; results 5 and 4 make 45 minutes.
                return Common.FromBCD(data[0], 0, 4) + Common.FromBCD(data[0], 4, 3) * 10;
            }
        }

        int Hours
        {
            get
            {
                return Common.FromBCD(data[1], 0, 4) + Common.FromBCD(data[1], 4, 2) * 10;
            }
        }

        int DayOfWeek
        {
            get
            {
                return Common.FromBCD(data[2], 0, 3);
            }
        }

        int DayOfMonth
        {
            get
            {
                return Common.FromBCD(data[3], 0, 4) + Common.FromBCD(data[3], 4, 2) * 10;
            }
        }

        int Month
        {
            get
            {
                return Common.FromBCD(data[4], 0, 4) + Common.FromBCD(data[4], 4, 1) * 10;
            }
        }

        int Year
        {
            get
            {
                return Common.FromBCD(data[5], 0, 4) + Common.FromBCD(data[5], 4, 4) * 10 + 2000;
            }
        }

        public DateTime? Date
        {
            get
            {
                try
                {
                    // An invalid combination, such as month 0 or day 31 in a 30-day month, makes
                    // the constructor throw, and the property returns null instead.
                    return new DateTime(Year, Month, DayOfMonth, Hours, Minutes, 0);
                }
                catch { }
                return null;
            }
        }

        public int ActionTime
        {
            get { return data[6]; }
        }

        public int IdleTime
        {
            get { return data[7]; }
        }

        public decimal Price
        {
            // Byte 8 is whole units and byte 9 hundredths: bytes 3 and 75 give 3.75.
            get { return data[8] + data[9] / 100.0m; }
        }

        public decimal MoneySum
        {
            // Bytes 10–11 form a big-endian whole amount and byte 12 the hundredths: 1, 44, 25
            // give 256 + 44 + 0.25 = 300.25.
            get { return data[10] * 256 + data[11] + data[12] / 100.0m; }
        }

        public int CoinTotalCount
        {
            // Each counter is a big-endian 16-bit pair, high byte first: 0x01, 0x2C gives 300.
            get { return data[13] * 256 + data[14]; }
        }

        public int CointCount1
        {
            get { return data[15] * 256 + data[16]; }
        }

        public int CointCount2
        {
            get { return data[17] * 256 + data[18]; }
        }

        public int CointCount3
        {
            get { return data[19] * 256 + data[20]; }
        }

        public int CointCount4
        {
            get { return data[21] * 256 + data[22]; }
        }

        public int CointCount5
        {
            get { return data[23] * 256 + data[24]; }
        }

        public int CointCount6
        {
            get { return data[25] * 256 + data[26]; }
        }

        public int CointCountOther
        {
            get { return data[27] * 256 + data[28]; }
        }

        public double BoardTemp
        {
            // Each raw step is 0.4 degrees from a base of -28: raw 120 gives -28 + 48 = 20.0.
            get { return -28.0 + data[29] / 5.0 * 2.0; }
        }

        EventType TypeOfEvent
        {
            get { return (EventType)data[30]; }
        }

        public string TypeOfEventName
        {
            get
            {
                // 0xFF is tested first; a code not listed below yields an empty string.
                if (data[30] == 0xFF) return "Nieznane";
                if (TypeOfEvent == EventType.CoinCountReset) return "Kasowanie licznika monet";
                if (TypeOfEvent == EventType.DoorOpen) return "Drzwi otwarte";
                if (TypeOfEvent == EventType.EventListReset) return "Kasowanie listy zdarzeń";
                if (TypeOfEvent == EventType.MoneyCounterOpen) return "Kaseta monet wysunięta";
                if (TypeOfEvent == EventType.PCConnected) return "Komputer podłączony";
                if (TypeOfEvent == EventType.PowerFailure) return "Awaria zasilania";
                return "";
            }
        }
        #endregion

        public bool IsEmpty
        {
            // An erased slot, with first byte 0xFF, or a timestamp that Date cannot build counts
            // as empty, and GetEvents drops such records.
            get { return data[0] == 0xFF || Year == 0 || !Date.HasValue; }
        }
    }
}
