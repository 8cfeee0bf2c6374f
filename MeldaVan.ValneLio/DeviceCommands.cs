namespace MeldaVan.ValneLio
{
    /// <summary>
    /// HI2200 command definitions
    /// </summary>
    public enum HI2200Command : byte
    {
        /// <summary>
        /// Control bytes of the HI2200 protocol; the values are fixed by the wire format and must
        /// not be renumbered.
        /// </summary>
        SOH = 0x01, // 1
        STX = 0x02, // 2
        ETX = 0x03, // 3
        EOT = 0x04, // 4
        ENQ = 0x05, // 5
        ACK = 0x06, // 6
        DLE = 0x10, // 16
        NAK = 0x15, // 21
        SYN = 0x16, // 22
        ETB = 0x17, // 23
        ESC = 0x1B  // 27
    }

    /// <summary>
    /// Flashing commands
    /// </summary>
    public enum FlashCommand : byte
    {
        COMMAND_PING = 0x20,		// Ping command
        COMMAND_DOWNLOAD = 0x21,	// (Address, size) Retrieve the image

        COMMAND_RUN = 0x22,			// (Address) Run an image

        COMMAND_GET_STATUS = 0x23,	// Get the status of the wizard
        COMMAND_SEND_DATA = 0x24,	// (Data) Sends data to the flasher
        COMMAND_RESET = 0x25,		// Resets the flasher

        COMMAND_COPY = 0x26,		// (Destination, Source, Size) Copy an image

        //Return codes
        COMMAND_RET_SUCCESS = 0x40,
        COMMAND_RET_UNKNOWN_CMD = 0x41,
        COMMAND_RET_INVALID_CMD = 0x42,
        COMMAND_RET_INVALID_ADDR = 0x43,
        COMMAND_RET_FLASH_FAIL = 0x44,

        //Protocol control
        COMMAND_ACK = 0xCC,
        COMMAND_NAK = 0x33
    }
}
