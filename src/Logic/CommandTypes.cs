/*
 * Two enums of protocol command codes; SerialCommunication casts a CommandTypeSent value to a byte
 * and sends it as the first byte of each 8-byte request frame.
 */
namespace Pelnenia.Moneterka.Logic
{
    /// <summary>
    /// Several members share 0xCA, so converting 0xCA back to this enum yields only one of those
    /// names.
    /// </summary>
    public enum CommandTypeReceived : int
    {
        CommandNone = 0,
        CommandGetEvent = 0xCA,
        CommandSetTime = 0xCA,
        CommandSetDate = 0xCA,
        CommandSetActionTime = 0xCA,
        CommandSetPrice = 0xCA,
        /// <summary>
        /// Matches the 0xFF that an ID reply must start with, followed by 0xAC.
        /// </summary>
        CommandGetId = 0xFF,
    }

    public enum CommandTypeSent
    {
        CommandNone = 0,
        CommandGetEvent = 0x01,
        CommandSetTime = 0x02,
        CommandSetDate = 0x03,
        CommandSetActionTime = 0x04,
        CommandSetPrice = 0x05,
        CommandGetId = 0x06,
        CommandCalibrateRTC = 0x07,
        CommandSetCoinLimit = 0x08,
        CommandSetCurrency = 0x09,
        CommandResetCoinCount = 0x0A,
        CommandGetDateTime = 0x0B,
        CommandGetCurrency = 0x0C,
        CommandSetCoinIndicator = 0x0D,
        CommandSetID = 0x0E,
        CommandGetTotalWorkTime = 0x0F,
        CommandResetEventList = 0x10,
        CommandFactoryReset = 0x11,
        CommandSetIdleTime = 0x12,
        CommandError = 0xFF,
    }
}
