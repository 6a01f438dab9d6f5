using System;
using System.Diagnostics;
using System.IO;

namespace Pelnenia.Moneterka.Logic
{
    public class Common
    {
        /// <summary>
        /// Folder of the current user's application data that holds the program's files. It is
        /// created on first use.
        /// </summary>
        public static string StoragePath
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Moneterka");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Value of bitCount bits starting at bit firstBit. For example, FromBCD(0x59, 4, 3) gives
        /// 5 and FromBCD(0x59, 0, 4) gives 9.
        /// </summary>
        public static int FromBCD(byte value, int firstBit, int bitCount)
        {
            return (value >> firstBit) & ((1 << bitCount) - 1);
        }

        /// <summary>
        /// Packs two decimal digits into one byte; 59 becomes 0x59.
        /// </summary>
        public static byte ToBCD(byte value)
        {
            return (byte)(((value / 10) << 4) | (value % 10));
        }

        public static void DebugMsg(string message)
        {
            Debug.WriteLine(message);
        }
    }
}
