/*
 * Drives a firmware upgrade of a motorbase device over a CommPort session using a text protocol.
 * Each command is sent as "!MBC " plus hex command and reply-length fields, one timeout character
 * and a payload packed six bits per character through the rcodes table. Each reply starts with a
 * status letter followed by data packed the same way. OnLoad opens the session and checks the
 * loaded flash file against the device's status. Upgrade compares versions, asks the user when the
 * file is not newer, and starts UpgradeDeviceThread, which switches to the bootstrap, erases
 * flash, writes and verifies each 128-byte page, protects flash and restarts the firmware. Every
 * exchange goes through SendCommand, which locks the shared _Session, and results reach the page
 * through the _ShowProgress and _DeviceUpgradeState delegates.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Each step method wraps one protocol command and logs then throws when the device gives no
    /// usable reply, so the upgrade thread can chain steps and stop at the first failure.
    /// </summary>
    class UpgradeMBV : UpgradeDevice
    {
        #region Members
        #region Private Members
        /// <summary>
        /// Converts strings for the string overload of SendBufferWithAck; for plain ASCII text
        /// UTF-8 yields the same bytes as ASCII.
        /// </summary>
        private UTF8Encoding _TextEncoding = new UTF8Encoding();
        /// <summary>
        /// When true, UpgradeDeviceThread reads each page back from flash after the scratchpad copy
        /// and fails the upgrade if the bytes differ.
        /// </summary>
        private bool _VerifyMemory = true;

        #region Constants

        /// <summary>
        /// CheckFlashFile picks between these two texts by whether the flash file identifier's low
        /// byte is zero; a zero low byte selects the text saying the file is for a standard
        /// motorbase.
        /// </summary>
        const string upgradeMultisensorMismatchMsg = "Upgrade mismatch. The motorbase is already programmed as a Multi-Sensor device and the flash upgrade is for a standard motorbase";
        const string upgradeStandardMismatchMsg = "Upgrade mismatch. The motorbase is already programmed as a standard device and the flash upgrade is for a Multi-Sensor motorbase.";

        const int PACKET_HEADER_SZ = 4;
        const int PACKET_CRC_SZ = 4;

        /// <summary>
        /// Command codes, written as two hex characters into every command header by
        /// EncodeCommandBuffer.
        /// </summary>
        const byte GET_BOOTSTRAP_VERSION = 0x90;
        const byte WRITE_SCRATCHPAD_128 = 0x93;
        const byte READ_SCRATCHPAD = 0x94;
        const byte WRITE_SCRATCHPAD = 0x95;
        const byte COPY_SCRATCHPAD = 0x96;
        const byte PROTECT_FLASH = 0x97;
        const byte ERASE_FLASH = 0x98;
        const byte READ_MEMORY = 0x99;
        const byte GET_FIRMWARE_STATUS = 0x9A;
        const byte GET_FIRMWARE_VERSION = 0x9B;
        const byte RUN_FIRMWARE = 0x9C;
        const byte RUN_BOOTSTRAP = 0x9D;
        const byte GET_DATECODE = 0x9E;
        const byte SET_DATECODE = 0x9F;
        const byte ENTER_TURBO_MODE = 0xA0;
        const byte EXIT_TURBO_MODE = 0xA1;
        const byte GPIB_NACK = 0x00;

        /// <summary>
        /// Result codes that DecodeResponseBuffer returns for each reply letter. SendCommand hands
        /// only ACK or ACK_W_DATA to its callers, or 0 when neither arrives, and the step methods
        /// test against 0.
        /// </summary>
        const Int32 UNKNOWN_NACK = 0xFFFF;
        const Int32 TIMEOUT_NACK = 0x1016;
        const Int32 INVALID_NACK = 0x6609;
        const Int32 FAILURE_NACK = 0x1095;
        const Int32 ACK = 0x1660;
        const Int32 ACK_W_DATA = 0x0115;

        /// <summary>
        /// MBV_TIMEOUT_STEP is both the pause between polls in PollAvailability and the unit of the
        /// one-character timeout field, so the default 1000 ms is sent as 4.
        /// </summary>
        const int MBV_TIMEOUT_STEP = 250;
        const int MBV_DEFAULT_TIMEOUT = 1000;
        const int MBV_COMMAND_RETRY = 2;
        /// <summary>
        /// MBV_PAGE_SIZE is the byte count of every scratchpad page and flash read. MBV_MAX_RETRIES
        /// bounds the per-step retry loops, and each try inside them is itself up to three sends in
        /// SendCommand.
        /// </summary>
        const int MBV_PAGE_SIZE = 128;
        const int MBV_MAX_RETRIES = 4;
        /// <summary>
        /// The identifier is compared after masking off its low byte. The BACKWARDS form holds the
        /// same four bytes in reverse order and is used for a byte-by-byte check of raw record
        /// data.
        /// </summary>
        const uint MBV_FIRMWARE_ID = 0xEA61E500;
        const uint MBV_FIRMWARE_ID_BACKWARDS = 0x00E561EA;

        /// <summary>
        /// A set MBV_BSTAT_FIRMWARE bit sends MBVFirmwareGotoBootstrap down its switch path and
        /// lets MBVFirmwareRun finish. MBV_BSTAT_FWVALID also serves as the address the first paged
        /// flash record must start at.
        /// </summary>
        const uint MBV_BSTAT_FIRMWARE = 0x020000;
        const uint MBV_BSTAT_FWVALID  = 0x010000;
        /// <summary>
        /// The {0} slot takes a fixed number supplied by the caller, such as 60 or 510, so each
        /// failure point shows a different code.
        /// </summary>
        private const string errorMsg = "[{0}] Upgrade failure -- Communication error.";
        #endregion Constants
        #endregion Privates
        #endregion Members

        #region Constructors
        /// <summary>
        /// The page and both callbacks are stored before OnLoad runs, because OnLoad reports
        /// through _DeviceUpgradeState and _UpgradePage; calling it first would leave them null
        /// during the connection check.
        /// </summary>
        public UpgradeMBV(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
        {
            DeviceName = "Motorbase V";
            _ShowProgress = showProgress;
            _DeviceUpgradeState = doneUpgrading;
            _UpgradePage = owner;

            OnLoad();
        }
        #endregion Constructors

        #region MBV Upgrade Device
        /// <summary>
        /// CheckFlashFile talks to the device before it checks the file, so its success doubles as
        /// proof that the connection works. Only then is CanUpgrade set, the version put into
        /// DeviceID and the page moved to the upgrade path. A failure of the port, the device or
        /// the flash file lands in the catch, which logs it, shows its text inside a help message
        /// and leaves CanUpgrade false.
        /// </summary>
        public override void OnLoad()
        {
            CanUpgrade = false;

            try
            {
                _Session = CommPort.CreateSession(App.Port);

                _Session.Open();

                #region Verify Connection is Valid
                CanUpgrade = false;

                if (CheckFlashFile())
                {
                    CanUpgrade = true;

                    double installedVersion;
                    // The return value is not needed, because GetDeviceFirmwareVersion either
                    // returns true or throws.
                    GetDeviceFirmwareVersion(out installedVersion);
                    DeviceID = string.Format("Positioner Motorbase Series V. Firmware Version {0:F2}", installedVersion);

                    _DeviceUpgradeState(this, TaskState.UpgradePath, string.Empty, string.Empty);
                }
                else
                {
                    throw new Exception(string.Format("Please check if the {0} is powered up and connected.", DeviceName));
                }
                #endregion Verify Connection
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                Paragraph paragraph = new Paragraph();
                paragraph.Inlines.Add(new Run("The MeldaVan Firmware Upgrade Wizard encountered a problem connecting to your device.\n\n"));
                paragraph.Inlines.Add(new Run(err.Message));
                paragraph.Inlines.Add(new Run("\n\nPlease make sure your device is powered on and connected to this computer.\n\n"));
                paragraph.Inlines.Add(new Run("\n\nClick \"Back\" to review or change any settings.\n\n"));

                _UpgradePage.ShowMessage(paragraph, null);
            }
        }

        /// <summary>
        /// Aborting the thread raises ThreadAbortException inside UpgradeDeviceThread, whose
        /// handler reports CancelUpgrade. The flag is cleared here as well, because the thread's
        /// own reset at its end is not reached after an abort.
        /// </summary>
        public override void OnUnload()
        {
            try
            {
                //  Abort the upgrade thread.
                if ((_UpgradeThread != null) && _UpgradeThread.IsAlive)
                {
                    _UpgradeThread.Abort();
                    _UpgradeRunning = false;
                }

                if ((_Session != null) && _Session.IsOpen())
                {
                    // LAN and Telnet ports get the reset string before closing, while other port
                    // types are closed directly. Errors here are reported as UpgradeError and
                    // logged rather than thrown.
                    if ((_Session.Port.Type == CommPort.PortType.LAN) || (_Session.Port.Type == CommPort.PortType.Telnet))
                    {
                        _Session.Write("*RST\n");
                    }

                    _Session.Close();
                }
            }
            catch (Exception err)
            {
                _DeviceUpgradeState(this, TaskState.UpgradeError, "Upgrade error", err.Message);
                AppConfig.LogEntry(err);
            }
        }

        #region Firmware Download
        /// <summary>
        /// MBV
        /// </summary>
        /// <returns></returns>
        public uint MBVFirmwareGetVersion()
        {
            // Asks for a 4-byte reply; a 0 from SendCommand, meaning no ACK after all its tries,
            // becomes an exception. The first four reply bytes are read as a UInt32 and passed
            // through FlashEncoder.FlipDWord, giving the value that GetDeviceFirmwareVersion
            // splits into whole and hundredths bytes.
            byte[] buffer = null;
            int bufferLength = 0;

            try
            {
                if (SendCommand(
                                  GET_FIRMWARE_VERSION,
                                  null,
                                  4,
                                  out buffer,
                                  out bufferLength,
                                  MBV_DEFAULT_TIMEOUT) == 0)
                {
                    throw new Exception("Error reading motorbase firmware version.");
                }

                return FlashEncoder.FlipDWord(BitConverter.ToUInt32(buffer, 0));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <returns></returns>
        public uint MBVFirmwareGetStatus()
        {
            // Same exchange as the version read but with GET_FIRMWARE_STATUS. Callers test
            // MBV_BSTAT_FIRMWARE in the result, and CheckFlashFile compares its low four bits with
            // the flash file identifier.
            byte[] buffer = null;
            int bufferLength = 0;

            try
            {
                if (SendCommand(
                                  GET_FIRMWARE_STATUS,
                                  null,
                                  4,
                                  out buffer,
                                  out bufferLength,
                                  MBV_DEFAULT_TIMEOUT) == 0)
                {
                    throw new Exception(string.Format("The {0} is not responding to the STATUS command.", DeviceName));

                }

                return FlashEncoder.FlipDWord(BitConverter.ToUInt32(buffer, 0));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <param name="timeout">Maximum time in milliseconds.</param>
        public uint PollAvailability(uint timeout)
        {
            // Repeats the status request every MBV_TIMEOUT_STEP ms until one succeeds or timeout
            // ms have passed, and returns that status. At least one request is made even with a
            // timeout of 0. For example, 3000 ms allows at most about twelve requests, and fewer
            // when each SendCommand waits out its own reply timeout. On expiry it throws the
            // communication error with code 510.
            DateTime start;

            try
            {
                start = DateTime.Now;
                do
                {
                    //  We've found that the first one after reset will time out, so 
                    //  we'll put it in a try/catch block, and just ignore any exceptions.
                    try
                    {
                        return MBVFirmwareGetStatus();
                    }
                    catch (ThreadAbortException)
                    { throw; }
                    catch 
                    { }

                    Thread.Sleep(MBV_TIMEOUT_STEP);
                }
                while ((DateTime.Now - start).TotalMilliseconds < timeout);

                throw new Exception(string.Format(errorMsg, 510));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }
        #endregion Firmware Download

        /// <summary>
        /// Returns true or throws, and it replaces any error with a single identification message,
        /// so the original text survives only in the log.
        /// </summary>
        public override bool GetDeviceFirmwareVersion(out double installedVersion)
        {
            try
            {
                uint revision = MBVFirmwareGetVersion();

                // Top three bytes all 0xFF are taken as no firmware and give 0, which Upgrade
                // treats as an unknown version. Otherwise the top byte is the whole part and the
                // next byte the hundredths, so 0x020F0000 gives 2 + 15/100 = 2.15.
                if ((revision & 0xFFFFFF00) == 0xFFFFFF00)
                {
                    installedVersion = 0;
                }
                else
                {
                    installedVersion = ((revision >> 24) & 0xFF) + (((revision >> 16) & 0xFF) / 100.0);
                }

                return true;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw new Exception(string.Format("The {0} is not responding to the identification command.", DeviceName));
            }
        }

        /// <summary>
        /// Motorbase specific
        /// </summary>
        /// <param name="version"></param>
        /// <param name="identifier"></param>
        protected void FlashFileGetIdentifier(out uint version, out uint identifier)
        {
            // Both outputs hold 0xFFFF until the identifier is found. Every failure path throws,
            // so a caller never reads these defaults.
            version = 0xFFFF;
            identifier = 0xFFFF;

            try
            {
                // This address lies 0x40 = 64 bytes past MBV_BSTAT_FWVALID, the same offset that
                // FlashFileCheckFirmwareID inspects in the first page.
                uint identifierAddress = 0x00010040;

                //  Load flash file
                App.FlashFile.Load(App.CurrentFileName);

                // Finds the last record that starts at or before the identifier address, relying
                // on records being in ascending address order. The loop stops at the first record
                // past that address and steps back one. With records at 0x10000 and 0x10080 this
                // gives index 0 and offset 0x40. If the first record already lies past the
                // address, or no record does, the index stays below zero and the file is rejected.
                int recordIndex = -1;
                for (int i = 0; i < App.FlashFile.RecordList.Count; i++)
                {
                    if (App.FlashFile.RecordList[i].Address > identifierAddress)
                    {
                        recordIndex = i - 1;
                        break;
                    }
                }

                if (recordIndex < 0)
                {
                    throw new Exception("Flash file does not match device and cannot be used to program it.");
                }

                // The identifier is read at offset and the version at offset + 4, so the record
                // must hold eight bytes from here or BitConverter throws.
                int offset = (int)(identifierAddress - App.FlashFile.RecordList[recordIndex].Address);

                identifier = FlashEncoder.FlipDWord(BitConverter.ToUInt32(App.FlashFile.RecordList[recordIndex].Data, offset));

                // Only the top three bytes must match. The low byte is left to CheckFlashFile,
                // which compares its low four bits with the device status.
                if ((identifier & 0xFFFFFF00) != MBV_FIRMWARE_ID)
                {
                    throw new Exception("Flash file does not match device and cannot be used to program it.");
                }

                version = FlashEncoder.FlipDWord(BitConverter.ToUInt32(App.FlashFile.RecordList[recordIndex].Data, offset + 4));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <returns></returns>
        public override bool CheckFlashFile()
        {
            // The status request runs before the file is read, so a silent device fails here
            // first. The low four bits of the status must equal the low four bits of the file
            // identifier. For example, a status ending in 1 and an identifier ending in 0x00
            // differ, and because the identifier's low byte is zero the message says the device is
            // Multi-Sensor and the file is standard. The method returns true or throws.
            try
            {
                uint version;
                uint currentFileIdentifier;

                uint motorbaseStatus = MBVFirmwareGetStatus();

                //  Extract the identifier and program version from the flash file.
                FlashFileGetIdentifier(
                    out version,
                    out currentFileIdentifier);

                AppConfig.LogEntry(string.Format("In CheckFlashFile MBV Version 0x{0:X4} Identifier 0x{1:X4} Status 0x{2:X4}", version, currentFileIdentifier, motorbaseStatus));


                if ((motorbaseStatus & 0x0f) != (currentFileIdentifier & 0x0f))
                {
                    if ((currentFileIdentifier & 0xFF) == 0)
                    {
                        throw new Exception(upgradeMultisensorMismatchMsg);
                    }
                    else
                    {
                        throw new Exception(upgradeStandardMismatchMsg);
                    }
                }

                return true;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        protected ushort EncodeFlashKey(ushort key)
        {
            // XORs key with a fixed mask and moves each bit i of the result to bit position
            // scatter[i]. Because scatter lists each of 0 to 15 once, distinct keys always give
            // distinct codes.
            int[] scatter = { 8, 15, 5, 1, 6, 0, 10, 13, 11, 14, 3, 7, 4, 12, 2, 9 };

            try
            {
                uint bit;
                uint encoded = 0x0000;

                for (int i = 0; i < scatter.Length; i++)
                {
                    bit = (ushort)((key) ^ 0xD1A9);
                    bit = (bit >> i & 1) << scatter[i];
                    encoded |= bit;
                }

                return (ushort)encoded;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// Motorbase V
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        protected bool SendBufferWithAck(string str)
        {
            try
            {
                // Converts the string with _TextEncoding and relies on the byte overload for
                // sending and reply handling.
                return SendBufferWithAck(_TextEncoding.GetBytes(str));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// Motorbase V
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        protected bool SendBufferWithAck(byte[] buffer)
        {
            // Sends the buffer and reads a two-byte reply within 2000 ms. A '+' returns true, a
            // '-' resends the same buffer, and any other first byte returns false. There is no
            // limit on resends while the device keeps answering '-'.
            try
            {
                byte[] feedback;

                do
                {
                    _Session.Write(buffer);

                    feedback = _Session.ReadBinary(2, 2000);

                    if (feedback[0] == (byte)'+')
                    {
                        return true;
                    }
                }
                while (feedback[0] == (byte)'-');

                return false;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// Reverse lookup in rcodes that returns the index of ch, so each packed character yields
        /// six bits. A character missing from the table returns 0, the same as the table's first
        /// character, so bad input decodes without any error.
        /// </summary>
        protected UInt32 DecodeByte(byte ch)
        {
            for (int i = 0; i < rcodes.Length; i++)
            {
                if (rcodes[i] == ch)
                {
                    return (UInt32)i;
                }
            }

            return 0;

        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="inBuffer"></param>
        /// <param name="outBuffer"></param>
        /// <returns></returns>
        protected int DecodeTextBuffer(byte[] inBuffer, out byte[] outBuffer)
        {
            // Reading starts at index 1 because index 0 holds the status letter. outBuffer is
            // sized to the whole input, which is more than needed, so the return value gives the
            // real byte count.
            UInt32 encoded = 0;
            int count = 0;
            int inIndex = 1;
            int outIndex = 0;
            int length = inBuffer.Length;

            outBuffer = new byte[length];

            try
            {
                // Stops at the first zero byte. A reply without one runs off the end of the array,
                // and the exception is logged and rethrown.
                for (; inBuffer[inIndex] != 0; inIndex++, count++)
                {
                    switch (count)
                    {
                        // Four characters become three bytes. Case 0 holds six bits; case 1 adds
                        // six above them, emits the low eight and keeps four; case 2 adds six
                        // above those four, emits eight and keeps two; case 3 fills the third
                        // byte. So two characters give one byte and three give two, which mirrors
                        // EncodeBuffer.
                        case 0:
                            encoded = DecodeByte(inBuffer[inIndex]);
                            break;

                        case 1:
                            encoded |= (DecodeByte(inBuffer[inIndex]) << 6);
                            outBuffer[outIndex++] = (byte)(encoded & 0xFF);
                            encoded >>= 8;
                            break;

                        case 2:
                            encoded |= (DecodeByte(inBuffer[inIndex]) << 4);
                            outBuffer[outIndex++] = (byte)(encoded & 0xFF);
                            encoded >>= 8;
                            break;

                        case 3:
                            encoded |= (DecodeByte(inBuffer[inIndex]) << 2);
                            outBuffer[outIndex++] = (byte)(encoded & 0xFF);
                            // Setting count to -1 makes the loop increment bring it back to 0 for
                            // the next group of four.
                            count = -1;
                            break;

                        default:
                            break;
                    }
                }
                
                return outIndex;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// Only 'D' fills dataBuffer and bufferLength. Every other letter leaves them null and 0,
        /// and 'G' maps to 0, which SendCommand treats like a failed try.
        /// </summary>
        protected int DecodeResponseBuffer(byte[] buffer, out byte[] dataBuffer, out int bufferLength)
        {
            bufferLength = 0;
            int nackValue = 0;
            dataBuffer = null;

            try
            {
                switch ((char)buffer[0])
                {
                    case 'T':
                        nackValue = TIMEOUT_NACK;
                        break;

                    case 'I':
                        nackValue = INVALID_NACK;
                        break;

                    case 'A':
                        nackValue = ACK;
                        break;

                    case 'D':
                        nackValue = ACK_W_DATA;
                        bufferLength = DecodeTextBuffer(buffer, out dataBuffer);
                        break;

                    case 'G':
                        nackValue = 0;
                        break;

                    default:
                        nackValue = UNKNOWN_NACK;
                        break;
                }

                return nackValue;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// Writes the five characters that follow "!MBC ": the command and the expected reply
        /// length as two hex characters each, then one rcodes character for the timeout in
        /// MBV_TIMEOUT_STEP units. The count is capped at 63, the largest six-bit index; 3000 ms
        /// becomes 12, 15000 becomes 60, and 30000 would be 120, capped to 63. Returns the index
        /// after the header.
        /// </summary>
        protected int EncodeCommandBuffer(byte[] packet, int index, byte command, byte retLength, int timeout)
        {
            string str = FlashEncoder.ByteToHex(command);

            packet[index++] = (byte)str[0];
            packet[index++] = (byte)str[1];

            str = FlashEncoder.ByteToHex(retLength);
            packet[index++] = (byte)str[0];
            packet[index++] = (byte)str[1];
            timeout /= MBV_TIMEOUT_STEP;
            packet[index++] = (byte)rcodes[(timeout > 63) ? 63 : timeout];

            return index;
        }

        /// <summary>
        /// Packs payload bytes into six-bit rcodes characters, three bytes to four characters, and
        /// ends with a zero byte that is counted in the returned index. An empty payload gives only
        /// that zero.
        /// </summary>
        protected int EncodeBuffer(byte[] buffer, int index, byte[] inBuffer)
        {
            ushort encoded = 0;
            int step = 0;
            int inCount = inBuffer.Length;
            int inIndex = 0;

            try
            {
                while (inCount > 0)
                {
                    // Step 0 loads eight bits and emits the low six, keeping two. Step 1 adds a
                    // byte above those two, emits six and keeps four. Step 2 adds a byte above
                    // those four, emits six and keeps six. Step 3 takes no byte, emits those six
                    // and restarts at 0.
                    switch (step)
                    {
                        case 0:
                            encoded = inBuffer[inIndex++];
                            inCount--;
                            break;

                        case 1:
                            encoded |= (ushort)(inBuffer[inIndex++] << 2);
                            inCount--;
                            break;

                        case 2:
                            encoded |= (ushort)(inBuffer[inIndex++] << 4);
                            inCount--;
                            break;

                        case 3:
                            step = -1;
                            break;
                    }

                    buffer[index] = (byte)rcodes[encoded & 0x3F];
                    index++;
                    encoded >>= 6;

                    step++;
                }

                // Emits the bits left over from the last group. One byte gives 2 characters, and
                // four bytes give 4 + 2 = 6. A 132-byte scratchpad payload gives 176 characters,
                // the last of which comes from this branch because the loop ends right after step
                // 2.
                if (step > 0)
                {
                    buffer[index] = (byte)rcodes[encoded & 0x3F];
                    index++;
                }

                buffer[index++] = 0;
                
                return index;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <param name="command"></param>
        /// <param name="outBuffer"></param>
        /// <param name="retLength"></param>
        /// <param name="dataBuffer"></param>
        /// <param name="dataLength"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public int SendCommand(byte command, byte[] outBuffer, byte retLength, out byte[] dataBuffer, out int dataLength, int timeout)
        {
            try
            {
                dataBuffer = null;
                dataLength = 0;

                // The lock keeps each write and its reply read together if more than one thread
                // sends commands on _Session.
                lock (_Session)
                {
                    Int32 nackValue = 0;
                    // Makes up to three tries, and each rebuilds the packet because buffer is
                    // replaced by the reply. The method returns ACK, or ACK_W_DATA only when the
                    // reply decodes to exactly retLength bytes. T, I, G, unknown letters or a
                    // wrong data length lead to another try, and after the third the method
                    // returns 0.
                    int retry = 3;
                    byte[] buffer = null;

                    while (retry-- > 0)
                    {
                        int length = 0;
                        buffer = new byte[1024];
                        buffer[length++] = (byte)'!';
                        buffer[length++] = (byte)'M';
                        buffer[length++] = (byte)'B';
                        buffer[length++] = (byte)'C';
                        buffer[length++] = (byte)' ';
                        length = EncodeCommandBuffer(buffer, length, command, retLength, timeout);

                        // Zero placed after the header; when a payload follows, EncodeBuffer
                        // overwrites it with its first character.
                        buffer[length] = 0;

                        if (outBuffer != null)
                        {
                            length = EncodeBuffer(buffer, length, outBuffer);
                        }

                        _Session.Flush();

                        _Session.Write(Encoding.ASCII.GetString(buffer, 0, length));
                        // GetEncodedLength counts the status letter and the packed data, and one
                        // byte more is requested. For retLength 4 that is 7 + 1 = 8 bytes on LAN,
                        // while other ports ask for up to 1024 bytes.
                        int returnBuffLength = GetEncodedLength(retLength);
                        returnBuffLength += 1;
                        if (_Session.Port.Type == CommPort.PortType.LAN)
                        {
                            buffer = _Session.ReadBinary(returnBuffLength, timeout);
                        }
                        else
                        {
                            buffer = _Session.ReadBinary(1024, timeout);
                        }

                        // On LAN and Telnet the byte just after the expected characters is zeroed
                        // so that DecodeTextBuffer finds its terminator. For retLength 4 the
                        // letter is at 0, the six data characters at 1 to 6 and the zero at 7.
                        if ((_Session.Port.Type == CommPort.PortType.LAN) || (_Session.Port.Type == CommPort.PortType.Telnet))
                        {
                            buffer[GetEncodedLength(retLength)] = 0;
                        }

                        nackValue = DecodeResponseBuffer(buffer, out dataBuffer, out dataLength);

                        if (nackValue == ACK)
                        {
                            return nackValue;
                        }

                        if ((nackValue == ACK_W_DATA) && (dataLength == retLength))
                        {
                            return nackValue;
                        }
                    }

                    return 0;
                }
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// Counts the characters for decodedLength bytes plus one for the status letter: four per
        /// full group of three, and one more than the remainder for a partial group. Thus 4 gives 4
        /// + 2 + 1 = 7, 250 gives 332 + 2 + 1 = 335, and 0 gives 1.
        /// </summary>
        int GetEncodedLength(int decodedLength)
        {
            int count = decodedLength / 3;
            int remainder = decodedLength % 3;
            if (remainder != 0)
            {
                remainder += 1;
            }
            return (4 * count) + remainder + 1;
        }
        


        #region Private Methods
        /// <summary>
        /// MBV
        /// </summary>
        /// <returns></returns>
        public uint MBVFirmwareGetBootstrapVersion()
        {
            byte[] buffer = null;
            int bufferLength = 0;

            try
            {
                // Same four-byte read as the firmware version. It is called both before the switch
                // to the bootstrap and after the firmware restarts.
                if (SendCommand(GET_BOOTSTRAP_VERSION, null, 4, out buffer, out bufferLength, MBV_DEFAULT_TIMEOUT) == 0)
                {
                    throw new Exception(string.Format("Operation timeout: The {0} is not responding to the GET BOOTSTRAP VERSION command.", DeviceName));
                }

                return FlashEncoder.FlipDWord(BitConverter.ToUInt32(buffer, 0));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// Motorbase specific
        /// </summary>
        protected void FlashFileCheckFirmwareID()
        {
            // Runs after CreatePagedSRecords. The first paged record must be a full 128-byte page
            // at MBV_BSTAT_FWVALID, and its bytes 64 to 66 must equal the first three bytes of
            // MBV_FIRMWARE_ID_BACKWARDS. On a little-endian machine those are the top three bytes
            // of MBV_FIRMWARE_ID, the part FlashFileGetIdentifier compares. The loop bound skips
            // the fourth byte, and 0x10000 + 64 is the identifier address used there.
            try
            {
                SRecord record = App.FlashFile.RecordList[0];

                if (record.Data.Length != MBV_PAGE_SIZE)
                {
                    throw new Exception("Invalid Flash file format");
                }

                if (record.Address != MBV_BSTAT_FWVALID)
                {
                    throw new Exception("Invalid Flash file format");
                }
                byte[] idBytes = BitConverter.GetBytes(MBV_FIRMWARE_ID_BACKWARDS);

                for (int i = 0; i < idBytes.Length - 1; i++)
                {
                    if (idBytes[i] != record.Data[64 + i])
                    {
                        throw new Exception("Invalid Flash file format");
                    }
                }
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <returns></returns>
        public uint MBVFirmwareSetDateCode()
        {
            byte[] buffer = null;
            int bufferLength = 0;
            UInt32 dateCode;
            DateTime date = DateTime.Now;
            byte[] data;

            try
            {
                // A GET with no ACK throws the GET DATE message below.
                if (SendCommand(
                                  GET_DATECODE,
                                  null,
                                  4,
                                  out buffer,
                                  out bufferLength,
                                  MBV_DEFAULT_TIMEOUT) != 0)
                {
                    dateCode = FlashEncoder.FlipDWord(BitConverter.ToUInt32(buffer, 0));

                    // 0xFFFFFF00 is taken as an unset code and replaced by the current time packed
                    // into one count. The count is built from (years since 1997 × 12 + month − 1),
                    // then 32 day slots per month, 24 hours, 60 minutes and 60 seconds, and passed
                    // through FlipDWord like the other values. The SET expects no reply data.
                    if (dateCode == 0xFFFFFF00)
                    {
                        date = DateTime.Now;
                        data = BitConverter.GetBytes(
                                        FlashEncoder.FlipDWord(
                                            (uint)((((((((uint)(((date.Year - 1997) * 12) + date.Month - 1) * 32) + date.Day - 1) * 24) + date.Hour) * 60) + date.Minute) * 60 + date.Second)));

                        if (SendCommand(SET_DATECODE, data, 0, out buffer, out bufferLength, MBV_DEFAULT_TIMEOUT) == 0)
                        {
                            throw new Exception(string.Format("Operation timeout: The {0} is not responding to the SET DATE command.", DeviceName));
                        }
                    }

                    // Returns the code that was read, not the one written; the upgrade thread
                    // discards it.
                    return dateCode;
                }

                throw new Exception(string.Format("Operation timeout: The {0} is not responding to the GET DATE command.", DeviceName));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <param name="bootVersion"></param>
        /// <param name="firmVersion"></param>
        /// <param name="firmStatus"></param>
        /// <returns></returns>
        public int MBVFirmwareGotoBootstrap(out uint bootVersion, out uint firmVersion, out uint firmStatus)
        {
            // Outputs start at zero so the caller sees defined values on every return.
            firmStatus = 0;
            bootVersion = 0;
            firmVersion = 0;

            try
            {
                byte[] buffer = null;
                int bufferLength = 0;

                firmStatus = MBVFirmwareGetStatus();

                // If firmware is running, the method asks it to start the bootstrap and polls
                // status for up to 3 seconds before returning the RUN_BOOTSTRAP result. On that
                // path only firmStatus is set, holding the status read before the switch. If the
                // device is already in the bootstrap, the method rereads status, reads both
                // versions and returns 0.
                if ((firmStatus & MBV_BSTAT_FIRMWARE) == MBV_BSTAT_FIRMWARE)
                {
                    Int32 nackValue = SendCommand(RUN_BOOTSTRAP, null, 0, out buffer, out bufferLength, MBV_DEFAULT_TIMEOUT);
                    if (nackValue == 0)
                    {
                        throw new Exception(string.Format("Operation timeout: The {0} is not responding to the BOOTSTRAP command.", DeviceName));
                    }

                    PollAvailability(3000);
                    return nackValue;
                }

                firmStatus = MBVFirmwareGetStatus();
                bootVersion = MBVFirmwareGetBootstrapVersion();
                firmVersion = MBVFirmwareGetVersion();

                return 0;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <param name="startAddress"></param>
        /// <param name="endAddress"></param>
        protected void MBVFirmwareEraseFlashMemory(uint startAddress, uint endAddress)
        {
            try
            {
                // The payload comes from FlashAddressRange built over the given range; the command
                // expects no reply data and uses the default timeout.
                FlashAddressRange range = new FlashAddressRange(startAddress, endAddress);
                byte[] eraseBuffer = range.GetAddressSpace();
                byte[] buffer = null;
                int bufferLength = 0;

                if (SendCommand(ERASE_FLASH, eraseBuffer, 0, out buffer, out bufferLength, MBV_DEFAULT_TIMEOUT) == 0)
                {
                    throw new Exception(string.Format("Operation timeout: The {0} is not responding to the ERASE FLASH command.", DeviceName));
                }
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// Called before the record loop, with TurboDown called after it, so the two bracket the
        /// page transfer.
        /// </summary>
        public void TurboUp()
        {
            try
            {
                MBVFirmwareSetTurboMode(true);
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        public void TurboDown()
        {
            try
            {
                MBVFirmwareSetTurboMode(false);
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        protected void MBVFirmwareSetTurboMode(bool turbo)
        {
            try
            {
                // Both modes are sent as a bare command with no payload and no reply data.
                byte mode = (turbo ? ENTER_TURBO_MODE : EXIT_TURBO_MODE);

                byte[] buffer = null;
                int bufferLength = 0;

                if (SendCommand(mode, null, 0, out buffer, out bufferLength, MBV_DEFAULT_TIMEOUT) == 0)
                {
                    throw new Exception(string.Format("Operation timeout: The {0} is not responding to SET COMMUNICATION SPEED command.", DeviceName));
                }
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <param name="page"></param>
        public void WriteScratchpad(SRecord page)
        {
            try
            {
                // The payload is the four address bytes from FlipDWord(page.Address) followed by
                // the page data, 132 bytes for a 128-byte page.
                byte[] addressBuffer = BitConverter.GetBytes(FlashEncoder.FlipDWord(page.Address));
                byte[] pageBuffer = new byte[addressBuffer.Length + page.Data.Length];
                byte[] buffer;
                int bufferLength;

                for (int i = 0; i < addressBuffer.Length; i++)
                {
                    pageBuffer[i] = addressBuffer[i];
                }

                for (int i = 0; i < page.Data.Length; i++)
                {
                    pageBuffer[addressBuffer.Length + i] = page.Data[i];
                }

                buffer = null;
                bufferLength = 0;

                // Makes four tries, each of up to three sends inside SendCommand, so one page may
                // be sent twelve times. Any non-zero result counts as written, and an exception in
                // a try is swallowed so the next try runs.
                for (int i = 0; i < MBV_MAX_RETRIES; i++)
                {
                    try
                    {
                        if (SendCommand(WRITE_SCRATCHPAD, pageBuffer, 0, out buffer, out bufferLength, 3000) != 0)
                        {
                            return;
                        }
                    }
                    catch { }
                }

                throw new Exception(string.Format("Operation timeout: The {0} is not responding to the WRITE FLASH command.", DeviceName));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <returns></returns>
        private SRecord MBVFirmwareReadScratchpad()
        {
            try
            {
                SRecord record = null;
                // Requests 250 bytes, and SendCommand accepts the reply only if it decodes to
                // exactly that count. Byte 0 is a flag that must be non-zero, bytes 1 to 4 hold
                // the address and bytes 5 to 132 the page; the rest is ignored.
                byte length = 250;
                byte[] buffer = null;
                int bufferLength = 0;

                for (int i = 0; i < MBV_MAX_RETRIES; i++)
                {
                    try
                    {
                        if (SendCommand(READ_SCRATCHPAD, null, length, out buffer, out bufferLength, 3000) == ACK_W_DATA)
                        {
                            if (buffer[0] == 0)
                            {
                                // The empty catch below absorbs this throw, so invalid data counts
                                // as a failed try. After four tries the READ FLASH timeout message
                                // is raised instead.
                                throw new Exception("MBV responded with \"Scratchpad contains invalid data error.\"");
                            }

                            record = new SRecord();
                            record.Address = FlashEncoder.FlipDWord((uint)BitConverter.ToInt32(buffer, 1));
                            record.Data = new byte[MBV_PAGE_SIZE];
                            for (int j = 0; j < MBV_PAGE_SIZE; j++)
                            {
                                record.Data[j] = buffer[j + 5];
                            }

                            return record;
                        }
                    }
                    catch { }
                }

                throw new Exception(string.Format("Operation timeout: The {0} is not responding to the READ FLASH command.", DeviceName));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        protected void MBVFirmwareCopyScratchpad()
        {
            try
            {
                // Commits the scratchpad to flash. It makes four tries with a 2000 ms timeout
                // field, and any non-zero result counts as success.
                byte[] buffer = null;
                int bufferLength = 0;

                for (int i = 0; i < MBV_MAX_RETRIES; i++)
                {
                    try
                    {
                        if (SendCommand(COPY_SCRATCHPAD, null, 0, out buffer, out bufferLength, 2000) != 0)
                        {
                            return;
                        }
                    }
                    catch { }
                }

                throw new Exception(string.Format("Operation timeout: The {0} is not responding to the COPY PAD command.", DeviceName));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        protected SRecord MBVFirmwareReadMemory(SRecord page)
        {
            try
            {
                // The payload is the four address bytes plus a length byte of 128. The reply must
                // decode to 250 bytes, and only the first 128 are kept. The address is copied from
                // page rather than read back, so the thread's comparison checks the data.
                byte length = 250;
                byte[] buffer = null;
                int bufferLength = 0;
                byte[] addressBuffer = BitConverter.GetBytes(FlashEncoder.FlipDWord(page.Address));
                byte[] bufferOut = new byte[addressBuffer.Length + 1];

                for (int i = 0; i < addressBuffer.Length; i++)
                {
                    bufferOut[i] = addressBuffer[i];
                }

                bufferOut[addressBuffer.Length] = MBV_PAGE_SIZE;

                int nackValue = SendCommand(READ_MEMORY, bufferOut, length, out buffer, out bufferLength, 3000);

                if (nackValue == ACK_W_DATA)
                {
                    SRecord record = new SRecord();

                    record.Address = page.Address;
                    record.Data = new byte[MBV_PAGE_SIZE];
                    for (int j = 0; j < MBV_PAGE_SIZE; j++)
                    {
                        record.Data[j] = buffer[j];
                    }

                    return record;
                }

                // The message carries the raw result code: 0 when no try was accepted, or ACK if
                // the device answered without data.
                throw new Exception(string.Format("Operation timeout: The {0} is not responding to read memory command. Return code = {1}", DeviceName, nackValue));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        protected void MBVFirmwareProtectFlash()
        {
            try
            {
                // In the case of erase command, one time only does not always work. There is a need to retry receiving status reply several times;
                // while it mostly could return +. Handled by the 30 second timeout and 4 retries.
                _Session.IOTimeout(30000);

                // The 12000 ms passed in the command is sent as 48 in the timeout field, while the
                // session itself waits up to 30 seconds for the reply.
                for (int i = 0; i < MBV_MAX_RETRIES; i++)
                {
                    try
                    {
                        int bufferLength = 0;
                        byte[] buffer = null;
                        byte length = 4; // on return we expect 4 bytes status.

                        if (SendCommand(PROTECT_FLASH, null, length, out buffer, out bufferLength, 12000) != 0)
                        {
                            return;
                        }
                    }
                    catch { }
                }

                throw new Exception(string.Format("Operation timeout: The {0} is not responding to the PROTECT FLASH command.", DeviceName));
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <param name="bootVersion"></param>
        /// <param name="firmVersion"></param>
        /// <param name="firmStatus"></param>
        public void MBVFirmwareRun(out uint bootVersion, out uint firmVersion, out uint firmStatus)
        {
            // Outputs start at zero so the caller sees defined values on every path.
            firmStatus = 0;
            bootVersion = 0;
            firmVersion = 0;

            try
            {
                firmStatus = MBVFirmwareGetStatus();

                if ((firmStatus & MBV_BSTAT_FIRMWARE) != MBV_BSTAT_FIRMWARE)
                {
                    byte[] buffer = null;
                    int bufferLength = 0;

                    // Issue the run firmware command. Check the MBC to see if it returns 
                    // an ACK or not. Going back in to bootstrap might cause it to send out
                    // an "I" or "T" because the controller is a little slow re-initializing the
                    // GPIB processor. If an ACK is not rec'd, then check MBC's firmware status
                    // every 2 seconds until it indicates that firmware is running.
                    //
                    // Note: If this command is issued too soon after the program verification, the 
                    // MBC will respond with "T". 
                    for (int i = 0; i < 5; i++)
                    {
                        // The send result is ignored; success is judged only from the status
                        // polled after an 8-second pause. A poll that gets no reply within 5
                        // seconds throws and ends all remaining rounds. If five rounds pass
                        // without the firmware bit, RUN FIRMWARE failure is raised.
                        SendCommand(RUN_FIRMWARE, null, 0, out buffer, out bufferLength, 15000);
                        Thread.Sleep(8000);

                        firmStatus = PollAvailability(5000);

                        if ((firmStatus & MBV_BSTAT_FIRMWARE) == MBV_BSTAT_FIRMWARE)
                        {
                            bootVersion = MBVFirmwareGetBootstrapVersion();
                            firmVersion = MBVFirmwareGetVersion();

                            return;
                        }
                    }

                    throw new Exception(string.Format("The {0} is not responding to the RUN FIRMWARE command.", DeviceName));
                }

                // Firmware is already running, so no command is sent; the method only refreshes
                // the status and reads both versions.
                firmStatus = MBVFirmwareGetStatus();
                bootVersion = MBVFirmwareGetBootstrapVersion();
                firmVersion = MBVFirmwareGetVersion();
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        /// <summary>
        /// MBV
        /// </summary>
        /// <returns></returns>
        public double GetInstalledVersion()
        {
            try
            {
                // Uses the same byte split as GetDeviceFirmwareVersion, so 0x01050000 gives 1.05.
                // Unlike that method, errors are rethrown unchanged.
                uint revision = MBVFirmwareGetVersion();

                if(revision == 0xFFFFFF00)
                {
                    return 0;
                }

                return ((revision >> 24) & 0xFF) + (((revision >> 16) & 0xFF) / 100.0) ;
            }
            catch (Exception err)
            {
                AppConfig.LogEntry(err);
                throw;
            }
        }

        #endregion

        public override void Upgrade()
        {
            try
            {
                // Loads the file so that FirmwareVersion can be compared before anything is sent
                // to the device.
                App.FlashFile.Load(App.CurrentFileName);

                #region Verify Installed Firmware version
                double installedVersion;
                GetDeviceFirmwareVersion(out installedVersion);
                // A version of 0 means the installed firmware is unknown. A file version not above
                // the installed one is treated as already up to date. In both cases answering No
                // reports UpToDate and stops.
                if (installedVersion == 0)
                {
                    if (MessageBox.Show(
                        string.Format("Installed version {0:F2} unknown\n\n" +
                                        "Do you wish to continue with this upgrade?\n", installedVersion),
                            "Question",
                             MessageBoxButton.YesNo,
                             MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        _DeviceUpgradeState(this, TaskState.UpToDate, "Firmware up-to-date.", string.Empty);
                        return;
                    }

                }
                else if (App.FlashFile.FirmwareVersion <= installedVersion)
                {
                    if (MessageBox.Show(
                        string.Format("The {0} firmware is up-to-date.\n\n" +
                                        "Installed version = {1:F2}  Upgrade Version = {2:F2}\n\n" +
                                        "Do you wish to continue with this upgrade?\n", DeviceName, installedVersion, App.FlashFile.FirmwareVersion),
                        "Question",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        _DeviceUpgradeState(this, TaskState.UpToDate, "Firmware up-to-date.", string.Empty);
                        return;
                    }
                }
                #endregion Verify Installed Firmware version
                // From here the device exchange runs on a new thread that reports only through the
                // delegates, while the prompts above stay on the calling thread.
                _DeviceUpgradeState(this, TaskState.InProgress, string.Empty, string.Empty);

                _UpgradeThread = new Thread(new ThreadStart(UpgradeDeviceThread));
                _UpgradeThread.Name = "MBV upgrade thread";
                _UpgradeThread.Start();
            }
            catch (Exception err)
            {
                // Errors here are logged and shown with their stack trace, and no state callback
                // is made.
                AppConfig.LogEntry(err);
                MessageBox.Show(err.Message + err.StackTrace);
            }
        }
        #region Upgrade Thread
        public override void UpgradeDeviceThread()
        {
            // DeviceID is cleared for the duration of the upgrade.
            DeviceID = string.Empty;
            UpgradeRunning = true;

            try
            {
                float progress = 0.0f;
                uint bootVersion;
                uint firmwareVersion;
                uint status;
                int ret = 0;
                string statusString;

                statusString = "Negotiating with device.";
                _Session.Flush();

                // These three reads discard their results; a silent device throws here before
                // anything on it has changed.
                MBVFirmwareGetVersion();
                MBVFirmwareGetBootstrapVersion();
                MBVFirmwareGetStatus();

                _ShowProgress(this, 30, statusString, string.Empty);
                // Splits the file into 128-byte pages, which FlashFileCheckFirmwareID then checks
                // through the first page.
                App.FlashFile.CreatePagedSRecords(MBV_PAGE_SIZE);
                FlashFileCheckFirmwareID();
                _ShowProgress(this, 60, statusString, string.Empty);
                ret = MBVFirmwareGotoBootstrap(out bootVersion, out firmwareVersion, out status);
                _ShowProgress(this, 80, statusString, "Verifying date...");
                ret = (int)MBVFirmwareSetDateCode();
                _ShowProgress(this, 100, statusString, "Erasing flash...");
                // The whole file range is erased before the first page is written.
                MBVFirmwareEraseFlashMemory(App.FlashFile.StartAddress, App.FlashFile.EndAddress);
                TurboUp(); // Faster program times

                #region Transfer SRecords

                statusString = "Transferring record {0:d4} of {1:d4}";
                _ShowProgress(this, 0, string.Format(statusString, 0, App.FlashFile.RecordCount), string.Empty);

                for (int j = 0; j < App.FlashFile.RecordCount; j++)
                {
                    // Cancel is checked between records. The device is switched back to firmware
                    // before CancelUpgrade is reported.
                    if (!_UpgradeRunning)
                    {
                        MBVFirmwareRun(out bootVersion, out firmwareVersion, out status);
                        _DeviceUpgradeState(this, TaskState.CancelUpgrade, string.Empty, string.Empty);
                        return;
                    }

                    // The division is done on integers before the value becomes a float, so record
                    // 5 of 40 gives 12 rather than 12.5. With zero records the loop body never
                    // runs, so there is no division by zero.
                    progress = (j * 100) / App.FlashFile.RecordCount;
                    _ShowProgress(this, (int)progress, string.Format(statusString, j + 1, App.FlashFile.RecordCount), string.Format("({0:F1}%)", progress));

                    SRecord record = App.FlashFile.RecordList[j];

                    // MotorBase
                    if (record.Data == null)
                    {
                        // A missing page and a page of the wrong size fail with different numbered
                        // messages.
                        throw new Exception(string.Format(errorMsg, 60));
                    }

                    if (record.Data.Length != MBV_PAGE_SIZE)
                    {
                        throw new Exception(string.Format(_CommunicationErrorMsg, 70));
                    }

                    int retry = MBV_MAX_RETRIES;
                    SRecord checkOutRecord;

                    // Writes and reads back up to four times. ret stays 1 when no try matched,
                    // which raises the verification error below.
                    while (retry-- > 0)
                    {
                        ret = 1;

                        WriteScratchpad(record);
                        
                        System.Threading.Thread.Yield();

                        checkOutRecord = MBVFirmwareReadScratchpad();

                        // Read-back records are compared by value: the same address and data bytes.
                        if (record == checkOutRecord)
                        {
                            ret = 0;
                            break;
                        }
                    }

                    if (ret == 1)
                    {
                        throw new Exception(string.Format("Scratchpad verification error. Target Address = 0x{0}", record.Address.ToString("X4")));
                    }

                    System.Threading.Thread.Yield();

                    // The copy to flash runs only once the scratchpad contents have matched.
                    MBVFirmwareCopyScratchpad();

                    if (_VerifyMemory)
                    {
                        retry = MBV_MAX_RETRIES;
                        while (retry-- > 0)
                        {
                            ret = 1;

                            System.Threading.Thread.Yield();

                            // Reads the same page back from flash to confirm the copy.
                            checkOutRecord = MBVFirmwareReadMemory(record);

                            if (record == checkOutRecord)
                            {
                                ret = 0;
                                break;
                            }
                        }

                        if (ret == 1)
                        {
                            throw new Exception(string.Format("Memory verification error. Target Address = 0x{0}", record.Address.ToString("X4")));
                        }
                    }
                }
                #endregion Transfer SRecords

                // After the loop the device leaves turbo mode, protects flash, pauses, runs the
                // new firmware and reads its version for the completion message.
                _ShowProgress(this, 0, "Transfer complete.", "Please wait");
                TurboDown();

                _ShowProgress(this, 25, "Protecting memory.", "Please wait");
                MBVFirmwareProtectFlash();

                _ShowProgress(this, 50, "Running new firmware", "Please wait");

                Thread.Sleep(5000);

                MBVFirmwareRun(out bootVersion, out firmwareVersion, out status);

                double installedVersion = GetInstalledVersion();

                _DeviceUpgradeState(this, TaskState.UpgradeComplete, "Upgrade complete!", string.Format("{0} Firmware Version {1:F2}", DeviceName, installedVersion));
            }
            catch (ThreadAbortException threadAbortEx)
            {
                // An abort from OnUnload is reported as a cancel. Every other error becomes
                // UpgradeError with the trimmed message text.
                _DeviceUpgradeState(this, TaskState.CancelUpgrade, string.Empty, string.Empty);
                AppConfig.LogEntry(threadAbortEx);
            }
            catch (Exception err)
            {
                _DeviceUpgradeState(this, TaskState.UpgradeError, "Upgrade error", err.Message.Trim());
                AppConfig.LogEntry(err);
            }

            // Reached after success or an ordinary error. The cancel return skips it, and after an
            // abort the runtime raises the exception again at the end of its catch, so OnUnload's
            // own reset covers that case.
            _UpgradeRunning = false;
        }
        #endregion Upgrade Thread
        #endregion MBV Upgrade Device
    }
}
