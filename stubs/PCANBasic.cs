// Stand-in for the declarations of PEAK's PCAN-Basic .NET package, which the registry here does not
// serve. It holds only the constants and codes that this program uses; the driver itself,
// PCANBasic.dll, is called by MainWindow through P/Invoke.
namespace Peak.Can.Basic
{
    /// <summary>
    /// Channel handles.
    /// </summary>
    public static class PCANBasic
    {
        /// <summary>
        /// The first PCAN-USB channel.
        /// </summary>
        public const ushort USBBUS1 = 0x51;
    }

    /// <summary>
    /// The status that every driver call returns.
    /// </summary>
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
    }

    /// <summary>
    /// The kind of a frame: an 11-bit or a 29-bit ID.
    /// </summary>
    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0x00,
        PCAN_MESSAGE_EXTENDED = 0x02,
    }

    /// <summary>
    /// The bit-rate codes that a channel is initialized with.
    /// </summary>
    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_125K = 0x031C,
        PCAN_BAUD_250K = 0x011C,
        PCAN_BAUD_500K = 0x001C,
        PCAN_BAUD_1M = 0x0014,
    }
}
