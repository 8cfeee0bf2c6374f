// ReSharper disable FunctionNeverReturns
// ReSharper disable IdentifierTypo
// ReSharper disable StringLiteralTypo

using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows;
using MeldaVan.Eng.TelnoNex;


namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Performs update of the MeldaVan 2090 Positioner Controller.
    /// </summary>
    internal class Upgrade2090 : UpgradeDevice
    {
        protected const int CRC_SEED_0 = 1181697383;
        const int CRC_SEED_1 = 1699507269;

        const byte START_BYTE = 1;
        const byte STOP_BYTE  = 16;
        /// <summary>
        /// Every packet built below has the same layout: 'A', '#', a 16-bit payload length, the
        /// payload, and then a 4-byte checksum. These two sizes frame every packet.
        /// </summary>
        const int PACKET_HEADER_SZ = 4;
        const int PACKET_CRC_SZ = 4;

        public const byte CR = 13;	/* '\r' */
        public const byte LF = 10;  /* '\n' */

        protected const int ERROR = -1;
        protected const int BUFFER_SIZE = 1024;
        /// <summary>
        /// This is the record size passed to CreatePagedSRecords. Every record's Data must be
        /// exactly this long, and the value also enters the transfer size announced to the device.
        /// </summary>
        protected const int PAGE_SIZE = 256;
        protected const int MAX_RETRIES = 4;

        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new Upgrade2090 object.
        /// </summary>
        //---------------------------------------------------------------------
        public Upgrade2090(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
        {
            // The owner and callbacks are stored before OnLoad because OnLoad reports through
            // _DeviceUpgradeState and _UpgradePage. Building the object therefore opens the port
            // and queries the device.
            DeviceName = "Model 2090 Multi-Device Positioning Controller";

            _ShowProgress = showProgress;
            _DeviceUpgradeState = doneUpgrading;
            _UpgradePage = owner;

            OnLoad();
        }

        //---------------------------------------------------------------------
        public override void OnLoad()
        {
            string deviceID = null;
           
            // CanUpgrade starts false and only the '2090-' branch sets it to true. Any failure
            // below, including a BOOT reply, leaves the device marked as not upgradeable.
            CanUpgrade = false;
            try
            {
                _Session = CommPort.CreateSession(App.Port);
                _Session.Open();

                // The '2090-' test ignores case and runs first. A reply that contains both '2090-'
                // and 'BOOT' is therefore accepted here, and Upgrade later refuses it through its
                // own case-sensitive 'BOOT' check.
                deviceID = _Session.Query("*IDN?\n", 2000.0).Trim();
                if (deviceID.IndexOf("2090-", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    DeviceID = deviceID;
                    CanUpgrade = true;
                    _DeviceUpgradeState(this, TaskState.DoUpgrade, string.Empty, string.Empty);
                }
                else if (deviceID.IndexOf("BOOT", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new Exception(string.Format("The {0} is in BOOT mode. Please recycle power.", DeviceName));
                }
                else
                {
                   throw new Exception(string.Format("Please check if the {0} is powered up and connected.", DeviceName));
                }
            }
            catch (Exception ex)
            {
                // Failures are not rethrown. They are logged and shown on the owner page in a
                // message built around ex.Message.
                AppConfig.LogEntry(ex);

                var p = new System.Windows.Documents.Paragraph();
                p.Inlines.Add(new System.Windows.Documents.Run(
                    "The MeldaVan Firmware Upgrade Wizard encountered a problem connecting to your device.\n\n"));
                p.Inlines.Add(new System.Windows.Documents.Run(ex.Message));
                p.Inlines.Add(new System.Windows.Documents.Run(
                    "\n\nPlease make sure your device is powered on and connected to this computer.\n\n"));
                p.Inlines.Add(new System.Windows.Documents.Run("\n\nClick \"Back\" to review or change any settings.\n\n"));

                _UpgradePage.ShowMessage(p, null);
            }
        }

        //---------------------------------------------------------------------
        public override void OnUnload()
        {
            try
            {
                if (_UpgradeThread != null)
                {
                    if (_UpgradeThread.IsAlive)
                    {
                        // Aborting raises ThreadAbortException in the worker. The worker's handler
                        // for it sends ABORT to the device and reports UserCancel.
                        _UpgradeThread.Abort();
                        // The flag is cleared here because ThreadAbortException is raised again at
                        // the end of the worker's catch block. The worker's own final reset of
                        // _UpgradeRunning is not reached after an abort.
                        _UpgradeRunning = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _DeviceUpgradeState(this, TaskState.Error, "Upgrade error", ex.Message);
                AppConfig.LogEntry(ex);
            }
        }

        //---------------------------------------------------------------------
        public override bool GetDeviceFirmwareVersion(out double installedVersion)
        {
            installedVersion = 0.0;
            try
            {
                String s = _Session.Query("*IDN?\n", 2000.0).Trim();

                // Parsing starts four characters past the last comma of the trimmed reply, and
                // App.Culture decides the decimal separator. With no comma, LastIndexOf gives -1
                // and parsing starts at index 3. An exception from Query or Substring becomes the
                // 'not responding' exception below, while text that fails to parse returns false
                // with 0.0.
                int i = s.LastIndexOf(',');
                if (!Double.TryParse(s.Substring(i + "REV ".Length),
                                     NumberStyles.Float, App.Culture, out installedVersion))
                {
                    installedVersion = 0.0;
                    return (false);
                }
                return (true);
            }
            catch (Exception)
            {
                throw new Exception(string.Format("The {0} is not responding to the identification command.", DeviceName));
            }
        }

        //---------------------------------------------------------------------
        protected bool SendBufferWithAck(string str)
        {
            try
            {
                // The text goes out as raw UTF-8 bytes, with no header or checksum. Commands such
                // as "ADDR\n" and "EOF\n" are sent this way.
                var encoding = new UTF8Encoding();
                var data = encoding.GetBytes(str);

                return (SendBufferWithAck(data));
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        protected bool SendBufferWithAck(byte[] buffer)
        {
            try
            {
                byte[] result;
                do
                {
                    _Session.Write(buffer);
                    // The device answers with two bytes. A first byte of '+' returns true. A first
                    // byte of '-' sends the whole buffer again, with no limit on repeats. Any
                    // other first byte returns false. Exceptions from Write or ReadBinary pass to
                    // the caller.
                    result = _Session.ReadBinary(2, 2000.0);  //read Ack or Nak

                    if (result[0] == '+')
                        return(true);

                } while (result[0] == '-');
  
                return(false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        protected bool SendEncodedBuffer(uint value)
        {
            try
            {
                // The value is sent as its four BitConverter bytes, so an address becomes a 4-byte
                // payload and a 12-byte packet on the wire.
                var data = BitConverter.GetBytes(value);

                return SendEncodedBuffer(data, data.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        protected bool SendEncodedBuffer(string str)
        {
            try
            {
                var encoding = new UTF8Encoding();
                // The UTF-8 bytes of the string become the payload. For "DUMMY" that is a 5-byte
                // payload and a 13-byte packet.
                var data = encoding.GetBytes(str);

                return SendEncodedBuffer(data, data.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        protected bool SendEncodedBuffer(byte[] buffer, int bufferLength)
        {
            try
            {
                var outBuffer = new byte[PACKET_HEADER_SZ + bufferLength + PACKET_CRC_SZ];
                outBuffer[0] = (byte)'A';
                outBuffer[1] = (byte)'#';
            
                // The length is stored as a ushort in BitConverter byte order, which puts the low
                // byte first on little-endian machines. For example, a 256-byte page gives the
                // header bytes 0x00, 0x01.
                var lenBuffer = BitConverter.GetBytes((ushort)bufferLength);
                outBuffer[2] = lenBuffer[0];
                outBuffer[3] = lenBuffer[1];
                // FlashEncoder.EncodeBuffer is called on the caller's array, over its first
                // bufferLength bytes, before those bytes are copied. The packet therefore carries
                // the array as it stands after that call.
                FlashEncoder.EncodeBuffer(buffer, 0, bufferLength);

                for(int i = 0; i < bufferLength; i++)
                {
                    outBuffer[PACKET_HEADER_SZ + i] = buffer[i];
                }
                // The checksum covers the header and payload together, starting from 0. It is
                // appended as the four BitConverter bytes of the returned uint.
                var crcBuffer = BitConverter.GetBytes(CalcCRC32(outBuffer, PACKET_HEADER_SZ + bufferLength, 0));
                for(int i = 0; i < PACKET_CRC_SZ; i++)
                {
                    outBuffer[PACKET_HEADER_SZ + bufferLength + i] = crcBuffer[i];
                }
                return(SendBufferWithAck(outBuffer));
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        protected bool SendBinaryBuffer(byte[] buffer, int length)
        {
            try
            {
                // Uses the same framing as SendEncodedBuffer, but the payload is copied without
                // going through FlashEncoder. The worker sends the total-size announcement this
                // way.
                var outBuffer = new byte[PACKET_HEADER_SZ + length + PACKET_CRC_SZ];
                outBuffer[0] = (byte)'A';
                outBuffer[1] = (byte)'#';

                var dataBuffer = BitConverter.GetBytes((ushort)length);
                outBuffer[2] = dataBuffer[0];
                outBuffer[3] = dataBuffer[1];

                for(int i = 0; i < length; i++)
                {
                    outBuffer[PACKET_HEADER_SZ + i] = buffer[i];
                }
                var crcBuffer = BitConverter.GetBytes(CalcCRC32(outBuffer, PACKET_HEADER_SZ + length, 0));
                for(int i = 0; i < PACKET_CRC_SZ; i++)
                {
                    outBuffer[PACKET_HEADER_SZ + length + i] = crcBuffer[i];
                }
                return (SendBufferWithAck(outBuffer));
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        private bool SendBinary(uint value)
        {
            try
            {
                var data = BitConverter.GetBytes(value);
                const int bufferLength = PACKET_HEADER_SZ + 4 + PACKET_CRC_SZ;
                var outBuffer = new byte[bufferLength];
                outBuffer[0] = (byte)'A';
                outBuffer[1] = (byte)'#';
           
                for(int i = 0; i < data.Length; i++)
                {
                    outBuffer[PACKET_HEADER_SZ + i] = data[i];
                } 
                // The length field has to be filled in before CalcCRC32 runs, because the checksum
                // covers the header. The result is a fixed 12-byte packet for one uint.
                var dataBuffer = BitConverter.GetBytes((ushort)data.Length);
                outBuffer[2] = dataBuffer[0];
                outBuffer[3] = dataBuffer[1];
                var crcBuffer = BitConverter.GetBytes(CalcCRC32(outBuffer, data.Length + PACKET_HEADER_SZ, 0));
                outBuffer[bufferLength-4] = crcBuffer[0];
                outBuffer[bufferLength-3] = crcBuffer[1];
                outBuffer[bufferLength-2] = crcBuffer[2];
                outBuffer[bufferLength-1] = crcBuffer[3];

                return (SendBufferWithAck(outBuffer));
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        protected ushort EncodeFlashKey(ushort key)
        {
            // encodeBits is a permutation of 0 to 15. Bit i of the masked key moves to bit
            // encodeBits[i], so bit 0 goes to bit 8 and bit 1 goes to bit 15. Because each source
            // bit lands in a distinct place, the result fits in 16 bits.
            int[] encodeBits = { 8, 15, 5, 1, 6, 0, 10, 13, 11, 14, 3, 7, 4, 12, 2, 9 };

            try
            {
                uint valueBit;
                uint encodedValue = 0;

                for (int i = 0; i < encodeBits.Length; i++)
                {
                    // The key is XORed with a fixed mask before its bits are moved. The same
                    // masked value is recomputed on every pass.
                    valueBit = (uint)(key ^ 53673);
                    valueBit = ((valueBit >> i) & 1) << encodeBits[i];
                    encodedValue |= valueBit;
                }

                return ((ushort)encodedValue);
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        protected uint DecodeByte(byte ch)
        {
            // Finds the position of ch in rcodes by linear search. A byte that is not in the table
            // also returns 0, the same result as a match at position 0.
            for(int i = 0; i < rcodes.Length; i++)
            {
                if(rcodes[i] == ch)
                    return((uint)i);
            }
            return(0);
        }

        //---------------------------------------------------------------------
        protected int DecodeTextBuffer(byte[] inBuffer, out byte[] outBuffer)
        {
            uint holding = 0;
            int state = 0;
            // Four input symbols give three output bytes, carried in holding at shifts of 0, 6, 4
            // and 2 bits.
            int inCount = 1;  //Skip first 0xFF
            int outCount = 0;
            int inLength = inBuffer.Length;
            // The output array is sized to the input length, which leaves room for the trailing
            // zero. For example, 9 input bytes give 8 symbols, which decode to 6 bytes, with the
            // zero written at index 6.
            outBuffer = new byte[inLength];

            try
            {
                // In state 0 holding takes one 6-bit symbol. State 1 brings it to 12 bits and
                // keeps 4 after emitting a byte, state 2 reaches 10 bits and keeps 2, and state 3
                // reaches exactly 8. Setting state to -1 lets the loop's state++ restart at 0,
                // where holding is overwritten.
                for(;inCount < inLength; inCount++, state++)
                {
                    switch (state)
                    {
                        case 0:
                            holding = DecodeByte(inBuffer[inCount]);
                            break;
                        case 1:
                            holding |= (DecodeByte(inBuffer[inCount]) << 6);
                            outBuffer[outCount] = (byte)(holding & 0xFF);

                            outCount++;
                            holding = (holding >> 8);
                            break;
                        case 2:
                            holding |= (DecodeByte(inBuffer[inCount]) << 4);
                            outBuffer[outCount] = (byte)(holding & 0xFF);

                            outCount++;
                            holding = (holding >> 8);
                            break;
                        case 3:
                            holding |= (DecodeByte(inBuffer[inCount]) << 2);
                            outBuffer[outCount] = (byte)(holding & 0xFF);

                            outCount++;
                            state = -1;
                            break;
                    }
                }
                // Symbols left over in an unfinished group of four produce no byte. The return
                // value equals the number of symbols read after the skipped first byte.
                outBuffer[outCount] = 0;
                return(inCount-1);
            }
            catch (Exception)
            {
                throw;
            }
        }

        //---------------------------------------------------------------------
        protected uint CalcCRC32(uint value, uint crc)
        {
            var data = BitConverter.GetBytes(value);
            // Feeds the value's four BitConverter bytes through the byte-wise update. A record
            // address therefore contributes the same bytes that are handed to
            // SendEncodedBuffer(uint).
            return(CalcCRC32(data, data.Length, crc));
        }

        //---------------------------------------------------------------------
        protected uint CalcCRC32(byte[] buffer, int count, uint crc)
        {
            // crc carries over from the previous call, so chaining calls builds a running
            // checksum. The first count bytes are read from index 0, and a count of 0 returns crc
            // unchanged.
            int index = 0;
            while (--count >= 0)
            {
                // Each byte is XORed into bits 8 to 15 only. Eight steps then shift left, XORing
                // in 0x1021 whenever bit 15 was set. Bits pushed above bit 15 are not masked off,
                // so they stay in the upper half of the uint and flow into later calls and into
                // the value sent to the device.
                crc = (crc & 0xFFFF00FF) | ((uint)((crc ^ (buffer[index++] << 8)) & 0x0000FF00));
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) == 0)
                    {
                        crc <<= 1;
                    }
                    else
                    {
                        crc <<= 1;
                        crc ^= 0x1021;
                    }
                }
            }
            return crc;
        }

        //---------------------------------------------------------------------
        public override void Upgrade()
        {
            try
            {
                // An identity containing 'BOOT' is refused before any file is loaded; this check
                // is case-sensitive. The user is told, and UserCancel is reported.
                if (_DeviceID.Contains("BOOT"))
                {
                    string msg = string.Format("The {0} cannot be upgraded while in BOOT mode.\n\nPlease recycle power and try again.\n", DeviceName);
                    MessageBox.Show(msg, "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    _DeviceUpgradeState(this, TaskState.UserCancel,"Upgrade procedure canceled.", string.Empty);
                    AppConfig.LogEntry(msg);
                    return;
                }

                App.FlashFile.Load(App.CurrentFileName);
                // If the version text cannot be parsed, installedVersion stays 0.0, so any file
                // version above zero goes ahead without the question below. If the query throws,
                // the catch below shows the message and no thread is started.
                GetDeviceFirmwareVersion(out var installedVersion);
                // A file version equal to or older than the installed one needs the user's Yes to
                // continue. For example, with 2.10 installed, a 2.10 file asks and a 2.11 file
                // does not.
                if (App.FlashFile.FirmwareVersion <= installedVersion)
                {
                    string msg = string.Format("The {0} firmware is up-to-date.\n\nInstalled version = {1:F}  Upgrade Version = {2:F}\n\nDo you wish to continue with this upgrade?\n", DeviceName, installedVersion, App.FlashFile.FirmwareVersion);
                    bool isCanceled = MessageBox.Show(msg, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No;
                    if (isCanceled)
                    {
                        msg = string.Format("Firmware is up-to-date. Installed version = {0:F}", installedVersion);
                        AppConfig.LogEntry(msg);
                        _DeviceUpgradeState(this, TaskState.UserCancel, msg, string.Empty);
                        return;
                    }
                    AppConfig.LogEntry(msg);
                }
                // Started is reported before the thread begins. All remaining device I/O runs on
                // the worker thread, which reports through the delegates.
                _DeviceUpgradeState(this, TaskState.Started, string.Empty, string.Empty);
                _UpgradeThread = new Thread(UpgradeDeviceThread) {Name = "2090 upgrade thread"};
                _UpgradeThread.Start();
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message);
            }
        }

        //---------------------------------------------------------------------
        public override void UpgradeDeviceThread()
        {
            try
            {
                string progressMsg;
                byte[] readValues = null;
                var progress = 0;

                _UpgradeRunning = true;

                // Splits the loaded flash file into 256-byte records. The record loop below
                // requires every record's Data to be exactly that long.
                App.FlashFile.CreatePagedSRecords(PAGE_SIZE);

                progressMsg = "Negotiating with device.";

                AppConfig.LogEntry(progressMsg);
                _ShowProgress(this, progress = 10, progressMsg, string.Empty);

                var timedOut = false;
                var isFlashCommandSent = false;
                var startTime = DateTime.Now;

                // Pending input is flushed before "!FLASH" so that the reads below see the
                // device's reply to this command.
                _Session.Flush();
                _Session.Write("!FLASH");


                // Keeps trying for up to 15 seconds from startTime until a reply beginning with
                // 'A' arrives. An exception inside an attempt is logged and the loop goes on, so
                // only the time limit ends it when no reply comes.
                do
                {
                    try
                    {
                        _Session.IOTimeout(1000.0);
                        if (_UpgradeRunning)
                        {
                            // Makes up to 50 reads of up to 512 bytes, and the first read that
                            // returns ends the loop. When the 50th read fails, the throw below
                            // goes to the outer catch, which logs it and leaves the decision to
                            // the 15-second check.
                            var timeoutCount = 50;
                            while (timeoutCount-- > 0)
                            {
                                try
                                {
                                    readValues = _Session.ReadBinary(512, 2000);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    AppConfig.LogEntry($"2090 upgrade GPIB ReadBinary command timeout - count = {timeoutCount}.");
                                    AppConfig.LogEntry(ex);
                                }

                                if (timeoutCount <= 0)
                                    throw new Exception("2090 FLASH command failed to trigger the bootstrap program.");
                            }
                            progress = (progress + 1) % 100;
                            _ShowProgress(this, progress, progressMsg, string.Empty);
                            // A reply with any other first byte is ignored, and another read
                            // follows after 100 ms.
                            if (readValues != null && readValues[0] == 'A')
                            {
                                AppConfig.LogEntry($"2090 upgrade: Flash command sent ok.");
                                isFlashCommandSent = true;
                                break;
                            }
                            Thread.Sleep(100);
                        }
                        else
                        {
                            SendBufferWithAck("ABORT\n");
                            _DeviceUpgradeState(this, TaskState.UserCancel, string.Empty, string.Empty);
                            AppConfig.LogEntry($"2090 upgrade aborted @{310}.");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppConfig.LogEntry($"2090 upgrade FLASH command error @{320}.");
                        AppConfig.LogEntry(ex);
                    }
                    // This is computed only at the end of a pass. A successful break skips it, so
                    // timedOut is still false when the flash reply arrives.
                    timedOut = (DateTime.Now - startTime).TotalSeconds > 15;

                } while (!isFlashCommandSent && !timedOut);

                if (timedOut)
                {
                    throw new Exception(string.Format("2090 Upgrade failure. Communication error #{0}", 5));
                }
                // The reply must be exactly 6 bytes: 'A', '#', a length field of 2 with the low
                // byte first, and then two key bytes. This is the same header layout the packet
                // builders use.
                if (!(isFlashCommandSent && readValues.Length == 6 && readValues[0] == 'A' && readValues[1] == '#' && readValues[2] == 0x02 && readValues[3] == 0x00))
                {
                    var message = string.Format("2090 Upgrade failure. Communication error #{0}", 10);
                    AppConfig.LogEntry(message);
                    throw new Exception(message);
                }

                _ShowProgress(this, progress = 80, progressMsg, string.Empty);
                // The key bytes come low byte first. For example, byte 4 = 0x34 and byte 5 = 0x12
                // give the key 0x1234.
                ushort key = (ushort)(((readValues[5] << 8) & 0xFF00) + (readValues[4] & 0xFF));
                ushort encodedKey = this.EncodeFlashKey(key);

                // The encoded key replaces the two key bytes in place. The same 6-byte buffer is
                // then written back with its header unchanged and no checksum appended.
                readValues[5] = (byte)((encodedKey >> 8) & 0xFF);
                readValues[4] = (byte)((encodedKey) & 0xFF);
                _Session.Write(readValues);  //REQUIRES direct write, instead of buffer w/ACK

                // The first of the two reply bytes must be '1'. After that, the Query below must
                // also get a reply starting with '1'.
                readValues = _Session.ReadBinary(2, 2000.0);
                if (readValues[0] != '1')
                {
                    var s = string.Format("2090 Upgrade failure. Communication error #{0}", 20);
                    AppConfig.LogEntry(s);
                    throw new Exception(s);
                }

                _ShowProgress(this, progress = 85, progressMsg, string.Empty);
                var deviceID = _Session.Query("1", 2000);        //HACK, send key
                if (deviceID[0] != '1')
                {
                    var message = string.Format("2090 Upgrade failure. Communication error #{0}", 30);
                    AppConfig.LogEntry(message);
                    throw new Exception(message);
                }

                _ShowProgress(this, progress = 90, progressMsg, string.Empty);
                // The announced size is 262 bytes per record plus 6; for example, 100 records give
                // 100 × 262 + 6 = 26206. It is sent as a plain 4-byte packet, not through
                // FlashEncoder.
                uint fileSize = App.FlashFile.RecordCount * (4 + 2 + PAGE_SIZE) + 6;

                if (!SendBinaryBuffer(BitConverter.GetBytes(fileSize),4))
                {
                    var s = string.Format("2090 Upgrade failure. Communication error #{0}", 40);
                    AppConfig.LogEntry(s);
                    throw new Exception(s);
                }

                _ShowProgress(this, progress = 95, progressMsg, string.Empty);
                // An encoded "DUMMY" packet is sent before any record. Progress then jumps to 100
                // and the record counter message takes over.
                if (!SendEncodedBuffer("DUMMY"))
                {
                    var s = string.Format("2090 Upgrade failure. Communication error #{0}", 50);
                    AppConfig.LogEntry(s);
                    throw new Exception(s);
                }

                _ShowProgress(this, progress = 100, progressMsg, "Complete");

                progressMsg = "Transferring record {0:d4} of {1:d4}";

                // crc starts at 0 and runs across all records. It must see each record's address
                // bytes and then its data bytes, in the same order they are sent.
                uint crc = 0;
                uint totalBytes = 0;
               
                for (int i = 0; i < App.FlashFile.RecordCount; i++)
                {
                    // Cancellation is checked once per record. On cancel, ABORT is sent and the
                    // thread returns with UserCancel.
                    if (!_UpgradeRunning)
                    {
                        SendBufferWithAck("ABORT\n");
                        _DeviceUpgradeState(this, TaskState.UserCancel, string.Empty, string.Empty);
                        AppConfig.LogEntry($"2090 upgrade aborted @{330}. Record count = {i} of {App.FlashFile.RecordCount }");
                        return;
                    }
                    var record = App.FlashFile.RecordList[i];
                    // A missing or wrongly sized page stops the transfer, with error 60 or 70,
                    // before anything for that record is sent.
                    if (record.Data == null)
                    {
                        var s = string.Format("2090 Upgrade failure. Communication error #{0}", 60);
                        AppConfig.LogEntry(s);
                        throw new Exception(s);
                    }
                    if (record.Data.Length != PAGE_SIZE)
                    {
                        var s = string.Format("2090 Upgrade failure. Communication error #{0}", 70);
                        AppConfig.LogEntry(s);
                        throw new Exception(s);
                    }
                    // Each record goes out as "ADDR\n", the 4-byte address as an encoded packet,
                    // "DATA\n", and then the 256-byte page as an encoded packet. Every step needs
                    // a '+' acknowledgement.
                    if (!SendBufferWithAck("ADDR\n"))
                    {
                        var s = string.Format("2090 Upgrade failure. Communication error #{0}", 80);
                        AppConfig.LogEntry(s);
                        throw new Exception(s);
                    }
                    totalBytes += 6;
                    crc = CalcCRC32(record.Address, crc);
                    if (!SendEncodedBuffer(record.Address))
                    {
                        var s = string.Format("2090 Upgrade failure. Communication error #{0}", 90);
                        AppConfig.LogEntry(s);
                        throw new Exception(s);
                    }
                    if (!SendBufferWithAck("DATA\n"))
                    {
                        var s = string.Format("2090 Upgrade failure. Communication error #{0}", 100);
                        AppConfig.LogEntry(s);
                        throw new Exception(s);
                    }
                    // The checksum is taken over record.Data before the array goes to
                    // SendEncodedBuffer, which passes it to FlashEncoder.EncodeBuffer. Moving this
                    // line after the send would checksum the array as it stands after that call.
                    crc = CalcCRC32(record.Data, record.Data.Length, crc);
                    totalBytes += (uint)(record.Data.Length + 2);
                    if (!SendEncodedBuffer(record.Data, record.Data.Length))
                    {
                        var s = string.Format("2090 Upgrade failure. Communication error #{0}", 110);
                        AppConfig.LogEntry(s);
                        throw new Exception(s);
                    }
                    // Progress is computed before the count advances. With 100 records, the last
                    // record shows 99 while its label reads 0100 of 0100.
                    progress = (int)(i * 100.0 / App.FlashFile.RecordCount);
                    _ShowProgress(this, progress, string.Format(progressMsg, i + 1, App.FlashFile.RecordCount), string.Format(@"({0:F1}%)", progress));
                }
                // After the last record come "EOF\n" and the running checksum as a 4-byte encoded
                // packet. One more two-byte reply beginning with '+' is then required, beyond the
                // packet's own acknowledgement.
                if (!SendBufferWithAck("EOF\n"))
                {
                    var s = string.Format("2090 Upgrade failure. Communication error #{0}", 120);
                    AppConfig.LogEntry(s);
                    throw new Exception(s);
                }
                if (!SendEncodedBuffer(crc))
                {
                    throw new Exception(string.Format("2090 Upgrade failure. Communication error #{0}", 130));
                }

                readValues = _Session.ReadBinary(2, 2000.0);
                if (readValues[0] != '+')
                {
                    throw new Exception(string.Format("2090 Upgrade failure. Communication error #{0}", 140));
                }

                readValues = null;
                // Waits up to 100 tries for any two-byte reply. Read errors are swallowed, the
                // content is not checked, and each miss sleeps 200 ms. A cancel ends the wait
                // early, and the loop below then sends ABORT.
                for (int i = 0; i < 100; i++)
                {
                    if (!_UpgradeRunning)
                    {
                        break;
                    }
                    _ShowProgress(this, i, "Flashing the device. ", _PleaseWaitMsg);
                    try
                    {
                        readValues = _Session.ReadBinary(2, 2000.0);
                    }
                    catch
                    {
                        // ignored
                    }
                    if (readValues != null)
                    {
                        break;
                    }
                    Thread.Sleep(200);
                }

                // Polls the identity every 300 ms with a 1-second timeout. A reply containing
                // '2090-' stores the trimmed ID and finishes. Misses and exceptions both count, so
                // the loop gives up after 101 misses (idCount 0 through 100).
                var updateComplete = false;
                var idCount = 0;
                do
                {
                    if (_UpgradeRunning)
                    {
                        Thread.Sleep(300);
                        try
                        {
                            _ShowProgress(this, idCount, "Identifying the controller...", _PleaseWaitMsg);
                            deviceID = _Session.Query("*IDN?\n", 1000.0);
                            if (deviceID != null && deviceID.IndexOf("2090-", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                DeviceID = deviceID.Trim();
                                updateComplete = true;
                                break;
                            }
                            idCount++;
                    }
                    catch
                    {
                        idCount++;
                    }
                }
                else
                {
                        SendBufferWithAck("ABORT\n");
                        _DeviceUpgradeState(this, TaskState.UserCancel, string.Empty, string.Empty);
                        break;
                }
                } while (idCount <= 100);

                // If the upgrade is not complete but still running, a 'not responding' exception
                // goes to the Error handler. If it was cancelled, UserCancel has already been
                // reported and nothing more is sent.
                if (updateComplete)
                {
                    AppConfig.LogEntry("Upgrade Complete: " + DeviceID);
                    _DeviceUpgradeState(this, TaskState.Finished, "Upgrade complete!", DeviceID);
                }
                else if (_UpgradeRunning)
                {
                    throw new Exception(string.Format("The {0} is not responding to the identification command.", DeviceName));
                }
                
            }
            catch (ThreadAbortException ex)
            {
                AppConfig.LogEntry(ex);
                // ABORT is sent to the device before UserCancel is reported. The abort exception
                // is raised again when this block ends, so the reset of _UpgradeRunning at the end
                // of the method is not reached.
                SendBufferWithAck("ABORT\n");
                Thread.Sleep(500);
                _DeviceUpgradeState(this, TaskState.UserCancel, string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                // Every failure above, including each numbered communication error, ends here as
                // an Error report that carries the exception text.
                _DeviceUpgradeState(this, TaskState.Error, "Upgrade error", ex.Message);
                Thread.Sleep(500);
                AppConfig.LogEntry(ex);
            }

            // The flag is cleared after normal completion and after errors, so later cancel checks
            // see no transfer running. The early returns on cancel skip this line, but the flag is
            // already false on those paths.
            _UpgradeRunning = false;
        }
    }
}
