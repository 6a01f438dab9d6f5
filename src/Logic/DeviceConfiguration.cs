/*
 * Holds the settings and event records that SerialCommunication reads from the device, and writes
 * them to or reads them from an XML file through XmlSerializer. Load and Save are the only file
 * I/O, and IDString formats the packed ID and firmware fields for display.
 */
using System;
using System.Xml.Serialization;

namespace Pelnenia.Moneterka.Logic
{
    public class DeviceConfiguration
    {
        public Event[] Events { get; set; }
        public int ID { get; set; }
        public int FirmwareVersion { get; set; }
        public DateTime CurrentTime { get; set; }
        public int Currency { get; set; }
        public int CoinLimit { get; set; }
        public bool CoinCountIndicator { get; set; }
        public int ActionTime { get; set; }
        public int IdleTime { get; set; }
        public decimal Price { get; set; }
        public int TotalWorkTime { get; set; }
        public int RTCCalibrationValue { get; set; }

        public string DeviceName { get; set; }

        public string IDString
        {
            get
            {
                // Splits the 24-bit ID into three bytes and the firmware value into two, each
                // right-aligned; ID 0x010203 with firmware 0x0105 gives " 1  2   3  1  5".
                return string.Format("{0,2} {1,2} {2,3} {3,2} {4,2}", (ID >> 16) & 0xFF, (ID >> 8) & 0xFF, ID & 0xFF,
                    (FirmwareVersion >> 8) & 0xFF, (FirmwareVersion) & 0xFF);
            }
        }
        public DeviceConfiguration()
        {
            // Sixteen slots match the sixteen 32-byte records the device returns; a successful
            // event read replaces this array with only the non-empty records.
            Events = new Event[16];
        }

        public static DeviceConfiguration Load(string path)
        {
            DeviceConfiguration cfg = null;
            // FileMode.Open throws if the file is missing, and Deserialize throws on XML that does
            // not match; read-only properties such as IDString are not stored in the file.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open))
            {
                try
                {
                    var ser = new XmlSerializer(typeof(DeviceConfiguration));
                    cfg = (DeviceConfiguration)ser.Deserialize(fs);
                }
                finally
                {
                    if (fs != null) fs.Close();
                }
            }
            return cfg;
        }

        public void Save(string path)
        {
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Create))
            {
                var ser = new XmlSerializer(typeof(DeviceConfiguration));
                ser.Serialize(fs, this);
            }
        }

        public DeviceConfiguration ShallowCopy()
        {
            // MemberwiseClone copies the Events reference, so the copy and the original share one
            // array of Event objects.
            return (DeviceConfiguration)MemberwiseClone();
        }
    }
}
