using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows;
using System.Globalization;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// Encodes/decodes S-Record and flash upgrad files.
	/// </summary>
	public class FlashEncoder
	{

		#region Constants & Enums 

		/// <summary>
		/// A fixed culture keeps number parsing independent of the machine's regional settings.
		/// </summary>
		static readonly CultureInfo _Culture = CultureInfo.CreateSpecificCulture( "en-US" );
		static readonly NumberStyles _Style = NumberStyles.Float;
		const uint FLASHFILEVERSION_1 = 1;		// Initial version 
		const uint FLASHFILEVERSION_2 = 2;		// Add PCA number to support devices with different PCAs within the same board type.
		const uint FLASHFILEVERSION_3 = 3;		// Host board and accessory boards support
		const uint FLASHFILEVERSION_LAST = FLASHFILEVERSION_3;
		const string FLASH_HEADER = "PRIVALIN-Garriza Flash Upgrade Wizard Data File";

		/// <summary>
		/// Address size in string format.
		/// </summary>
		public enum TAddressSize
		{
			/// <summary>
			/// Each value is the number of hex digits in the address, twice the byte count.
			/// </summary>
			_16bit = 4,
			_24bit = 6,
			_32bit = 8,
		};
		#endregion
		#region Private Members

		protected uint _Version = 0;
		protected BinaryReader _Reader = null;
		protected uint _PCA = 0;
		protected uint _Motherboard = 0;
		protected uint _WriteCRC = 0;
		protected uint _ReadCRC = 0;
		protected uint _FileSize = 0;
		protected uint _RecCount = 0;
		protected uint _StartAddress = 0;
		protected uint _EndAddress = 0;
		protected FlashAddressRange _AddressRange = null;
		protected List<SRecord> _Records = null;
		protected string _FilePath = null;
		protected string _Label = null;
		protected string _Comments = null;
		protected string _Detail = null;
		protected string _RevisionHistory = null;
		protected double _FirmwareVersion = 0;
		protected string _FirmwareVersionString = null;

		#endregion

		/// <summary>
		/// Gets the record list.
		/// </summary>
		/// <value>The record list.</value>
		public List<SRecord> RecordList
		{
			get { return (_Records); }
		}
		/// <summary>
		/// Gets the type.
		/// </summary>
		/// <value>The type.</value>
		public PRIVALINDeviceType Type
		{
			get { return (this._DeviceType); }
		}

		/// <summary>
		/// Device Information
		/// </summary>
		public DeviceInfo DevInfo = new DeviceInfo();

		#region Properties
		#region Private Properties

		protected PRIVALINDeviceType _DeviceType = PRIVALINDeviceType.FFT_Unknown;
		#endregion
		#region Public Properties

		/// <summary>
		/// Gets or sets the file path.
		/// </summary>
		/// <value>The file path.</value>
		public string FilePath
		{
			get { return (_FilePath); }
			set { _FilePath = value; }
		}
		/// <summary>
		/// Gets or sets the label.
		/// </summary>
		/// <value>The label.</value>
		public string Label
		{
			get { return (_Label); }
			set { _Label = value; }
		}
		/// <summary>
		/// Gets or sets the comments.
		/// </summary>
		/// <value>The comments.</value>
		public string Comments
		{
			get { return (_Comments); }
			set { _Comments = value; }
		}
		/// <summary>
		/// Gets or sets the revision history.
		/// </summary>
		/// <value>The revision history.</value>
		public string RevisionHistory
		{
			get { return (_RevisionHistory); }
			set { _RevisionHistory = value; }
		}
		/// <summary>
		/// Gets or sets the type of the device.
		/// </summary>
		/// <value>The type of the device.</value>
		public PRIVALINDeviceType DeviceType
		{
			get { return (_DeviceType); }
			set { _DeviceType = value; }
		}
		/// <summary>
		/// Gets or sets the PCA.
		/// </summary>
		/// <value>The PCA.</value>
		public uint PCA
		{
			get { return (_PCA); }
			set { _PCA = value; }
		}
		/// <summary>
		/// Gets or sets the host board.
		/// </summary>
		/// <value>The host board.</value>
		public uint HostBoard
		{
			get { return (_Motherboard); }
			set { _Motherboard = value; }
		}
		/// <summary>
		/// Gets or sets the firmware version.
		/// </summary>
		/// <value>The firmware version.</value>
		public double FirmwareVersion
		{
			get { return (_FirmwareVersion); }
			set { _FirmwareVersion = value; }
		}
		/// <summary>
		/// Gets the record count.
		/// </summary>
		/// <value>The record count.</value>
		public uint RecordCount
		{
			get { return ((uint) _Records.Count); }
		}
		/// <summary>
		/// Gets the start address.
		/// </summary>
		/// <value>The start address.</value>
		public uint StartAddress
		{
			// Valid only after Load or CreatePagedSRecords, the only places that set
			// _AddressRange.
			get { return (_AddressRange.StartAddress); }
		}
		/// <summary>
		/// Gets the end address.
		/// </summary>
		/// <value>The end address.</value>
		public uint EndAddress
		{
			get { return (_AddressRange.EndAddress); }
		}

		#endregion
		#endregion

		#region Common Functions

		/// <summary>
		/// Loads the specified file path.
		/// </summary>
		/// <param name="filePath">The file path.</param>
		public void Load( string filePath )
		{

			if ( filePath == null )
			{
				throw new Exception( "File not found" );
			}
			else
			{
				this._FilePath = filePath;
			}
			// _ReadCRC accumulates in ReadBuffer across every field, so it must start at zero
			// before the first read.
			_FileSize = 0;
			_ReadCRC = 0;
			if ( !File.Exists( filePath ) )
			{
				throw new Exception( "File " + filePath + " not found" );
			}
			BinaryReader reader = null;
			try
			{
				reader = new BinaryReader( File.Open( filePath, FileMode.Open, FileAccess.Read ) );
				if ( DecodeReadString( reader ) != FLASH_HEADER )
				{
					throw new Exception( "Invalid flash file format." );
				}
				this._FilePath = filePath;
				// The file is read in the exact field order CreateFlashFileFromSFile writes.
				// Version 1 has no PCA field, version 2 adds PCA, and version 3 adds the host
				// board. Reading a field the version lacks would shift every later field.
				_Version = DecodeReadInt( reader );
				if ( _Version < FLASHFILEVERSION_1 || _Version > FLASHFILEVERSION_LAST )
				{
					throw new Exception( "Error:  Unsupported flash file version " + _Version.ToString() +
						".\nPlease contact PRIVALIN-Garriza for a new version of the upgrade utility and/or upgrade file." );
				}
				_DeviceType = (PRIVALINDeviceType) DecodeReadInt( reader );
				if ( _Version > FLASHFILEVERSION_1 )
				{
					// Version 2 or greater supports different PCAs
					_PCA = DecodeReadInt( reader );
					if ( _Version > FLASHFILEVERSION_2 )
					{
						// Version 3 supports Host Board data.
						_Motherboard = DecodeReadInt( reader );
					}
				}
				_Label = DecodeReadString( reader );
				string fwVersion = DecodeReadString( reader );
				// Requiring k > 0 means a leading space leaves the string whole rather than
				// cutting it to nothing.
				int k = fwVersion.IndexOf( ' ' );		// If user has not trimmed the version string to remove white space
					// in this version, then any chars after the version are nonsense.
				if ( k > 0 )
				{
					fwVersion = fwVersion.Remove( k );		// this version does not have more nonsense.
				}
				// The en-US culture keeps '.' as the decimal separator whatever the machine's
				// regional settings.
				if ( !double.TryParse( fwVersion, _Style, _Culture, out _FirmwareVersion ) )
				{
					throw new Exception( "Error:  Unsupported Firmware Upgrade File Version " + fwVersion +
						".\nPlease contact PRIVALIN-Garriza for a new version of the upgrade utility and/or upgrade file." );
				}
				_Comments = DecodeReadString( reader );
				_RevisionHistory = DecodeReadString( reader );
				// At least one record is required, because the first and last records define the
				// address range below.
				int recCount = (int) DecodeReadInt( reader );
				_FileSize = 0;
				_Records = new List<SRecord>();
				for ( int i = 0; i < recCount; i++ )
				{
					SRecord rec = new SRecord();
					rec.Address = DecodeReadInt( reader );
					rec.Data = DecodeReadBuffer( reader );
					_Records.Add( rec );
					// For example, a 256-byte record adds 260.
					_FileSize += (uint) ( 4 + rec.Data.Length );  // Size of data + 4-byte address.
				}
				// The end address is exclusive. For example, a last record at 0x1000 with 256
				// bytes ends at 0x1100. The range assumes records appear in ascending address
				// order.
				_AddressRange = new FlashAddressRange( _Records[ 0 ].Address, _Records[ recCount - 1 ].Address + (uint) _Records[ recCount - 1 ].Data.Length );
				_StartAddress = _Records[ 0 ].Address;
				_EndAddress = _Records[ recCount - 1 ].Address + (uint) ( _Records[ recCount - 1 ].Data.Length );

				// The trailing CRC is read raw rather than through ReadBuffer, so it is not folded
				// into _ReadCRC. The stored value covers every length prefix and encoded payload
				// from the header onward.
				uint crc32 = reader.ReadUInt32();
				if ( crc32 != _ReadCRC )
				{
					throw new Exception( "Flash file CRC error" );
				}
			}
			catch ( ThreadAbortException )
			{
				// uint.MaxValue marks an aborted load. ConvertVersion prints it as a plain number
				// instead of decoding it.
				_Version = uint.MaxValue;
				_Comments = "";
				_Label = "";
				_FirmwareVersion = -1.0;
			}
			catch ( Exception )
			{
				throw;
			}
			finally
			{
				if ( reader != null )
				{
					reader.Close();
				}
			}
			return;
		}

		private void ParseVersionString(string vstr, out double dValue)
		{
			try
			{
				int index = 0;
				double mantissa = 0.0;
				int exponent = 0;
				// The appended space acts as a sentinel, so each digit loop stops on a non-digit
				// before indexing past the end.
				vstr += ' ';
				char ch = vstr[index++];
				int code = ch;
				while ( ch != '\x00' && (code >= 0x30) && (code <= 0x39) )
				{
					// For example, "1.23" gives mantissa 123 and exponent -2, which scales to
					// 1.23, and "2.5e1" gives 25 with exponent 0. Parsing stops at the first
					// unexpected character and keeps what was read; any exception yields 0.
					mantissa = mantissa * 10.0 + (code - 0x30);
					ch = vstr[index++];
					code = ch;
				}
				if( (ch == '.') )
				{
					ch = vstr[index++];
					code = ch;
					while ( ch != '\x00' && (code >= 0x30) && (code <= 0x39) )
					{
						mantissa = mantissa * 10.0 + (code - 0x30);
						exponent = exponent - 1;
						ch = vstr[index++];
						code = ch;
					}
				}
				if((ch == 'e') || (ch == 'E'))
				{
					int sign = 1;
					int thisExp = 0;
					ch = vstr[index++];
					code = ch;
					if( ch == '+')
					{
						ch = vstr[index++];
						code = ch;
					}
					else if ( ch == '-' )
					{
						ch = vstr[index++];
						code = ch;
						sign = -1;
					}
					while ( code >= 0x30 && code <= 0x39 )
					{
						thisExp = thisExp * 10 + (code - 0x30);
						ch = vstr[index++];
						code = ch;
					}
					exponent = exponent + thisExp * sign;
				}
				while ( exponent > 0 )
				{
					mantissa = mantissa * 10.0;
					exponent = exponent - 1;
				}
				while ( exponent < 0 )
				{
					mantissa = mantissa * 0.10;
					exponent = exponent + 1;
				}
				dValue = mantissa;
			}
			catch
			{
				dValue = 0;
			}
		}

		/// <summary>
		/// Loads the file header.
		/// </summary>
		/// <param name="filePath">The file path.</param>
		/// <returns>FlashEncoder.</returns>
		public static FlashEncoder LoadFlashFileHeader( string filePath )
		{
			FlashEncoder fe = null;

			try
			{

				if ( !File.Exists( filePath ) )
				{
					return ( null );
				}

				// Reads only the header, up to the record count. Records and the CRC trailer are
				// never read, so the CRC is not checked here.
				fe = new FlashEncoder();
				fe._Reader = new BinaryReader( File.Open( filePath, FileMode.Open, FileAccess.Read ) );
				if ( fe.DecodeReadString( fe._Reader ) != FLASH_HEADER )
				{
					throw new Exception( "Invalid Firmware Upgrade File" );
				}
				fe._FilePath = filePath;
				fe._Version = fe.DecodeReadInt( fe._Reader );
				if ( fe._Version < FLASHFILEVERSION_1 || fe._Version > FLASHFILEVERSION_LAST )
				{
					throw new Exception( "Error:  Unsupported flash file version " + fe._Version.ToString() +
						".\nPlease contact PRIVALIN-Garriza for a new version of the flash upgrade utility." );
				}
				fe._DeviceType = (PRIVALINDeviceType) fe.DecodeReadInt( fe._Reader );
				if ( fe._Version > FLASHFILEVERSION_1 )
				{
					// Version 2 or greater supports different PCAs (and product options)
					fe._PCA = fe.DecodeReadInt( fe._Reader );
					if ( fe._Version > FLASHFILEVERSION_2 )
					{
						// Version 3 supports Host Board.
						fe._Motherboard = fe.DecodeReadInt( fe._Reader );
					}
				}
				fe._Label = fe.DecodeReadString( fe._Reader );
				fe._FirmwareVersionString = fe.DecodeReadString( fe._Reader );
				int k = fe._FirmwareVersionString.IndexOf( ' ' );
				if ( k > 0 )
				{
					fe._FirmwareVersionString = fe._FirmwareVersionString.Remove( k );
				}

				double firmwareVersion = 0.0;
				// Unlike Load, a malformed version string yields a partial value or 0 here instead
				// of an exception.
				fe.ParseVersionString( fe._FirmwareVersionString, out firmwareVersion );
				fe.FirmwareVersion = firmwareVersion;

				fe.Comments = fe.DecodeReadString( fe._Reader );
				fe.RevisionHistory = fe.DecodeReadString( fe._Reader );
				fe._RecCount = fe.DecodeReadInt( fe._Reader );
			}
			catch ( ThreadAbortException te )
			{
				AppConfig.LogEntry( te );
				if ( fe != null && fe._Reader != null )
				{
					fe._Reader.Close();
				}
				fe = null;
			}
			catch ( Exception ex )
			{
				AppConfig.LogEntry( ex );
				if ( fe != null && fe._Reader != null )
				{
					fe._Reader.Close();
				}
				fe = null;
				throw;
			}
			finally
			{
				// The reader is closed on every path, so the returned object holds only header
				// data.
				if ( fe != null )
				{
					if ( fe._Reader != null )
					{
						fe._Reader.Close();
					}
				}
			}
			return ( fe );
		}

		/// <summary>
		/// Calcs the CR c32.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="crc">The CRC.</param>
		/// <returns>System.UInt32.</returns>
		protected uint Calc_CRC32( uint value, uint crc )
		{
			// The value's bytes go in machine byte order, so writer and reader must run on hosts
			// with the same endianness.
			return ( Calc_CRC32( BitConverter.GetBytes( value ), crc ) );
		}
		/// <summary>
		/// Calcs the CR c32.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="crc">The CRC.</param>
		/// <returns>System.UInt32.</returns>
		protected uint Calc_CRC32( byte[] buffer, uint crc )
		{
			for ( int i = 0; i < buffer.Length; i++ )
			{
				Calc_CRC32Byte( buffer[ i ], ref crc );
			}
			return crc;
		}

		/// <summary>
		/// Bytes to hexadecimal string, 2 chars, upper case.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>System.String.</returns>
		public static string ByteToHex( byte value )
		{
			return value.ToString( "X2" ); // Hexadecimal uppercase
		}

		/// <summary>
		/// Calcs the CR c32 byte.
		/// </summary>
		/// <param name="ch">The ch.</param>
		/// <param name="crc">The CRC.</param>
		static public void Calc_CRC32Byte( byte ch, ref uint crc )
		{
			byte[] crcBytes = BitConverter.GetBytes( (int) crc );
			// Folds the byte into the top byte of the register. BitConverter uses machine byte
			// order, so index 3 is the most significant byte only on little-endian hosts. The
			// register then shifts out eight bits MSB-first, with no initial or final inversion.
			crcBytes[ 3 ] ^= ch;
			crc = (uint) BitConverter.ToInt32( crcBytes, 0 );

			for ( int count = 0; count < 8; ++count )
			{
				if ( ( crc & 0x80000000 ) > 0 )
				{
					crc = ( crc << 1 ) ^ 0x01402961;
				}
				else
				{
					crc <<= 1;
				}
			}
		}

		/// <summary>
		/// Flips the word.
		/// </summary>
		/// <param name="word">The word.</param>
		/// <returns>System.Int16.</returns>
		static public short FlipWord( short word )
		{
			int num = word;
			// Masking discards the sign extension from the short. For example, 0x1234 becomes
			// 0x3412.
			num = ( ( num >> 8 ) & 0x00FF ) | ( ( num << 8 ) & 0xFF00 );
			return ( (short) num );
		}

		/// <summary>
		/// Flips the DWORD.
		/// </summary>
		/// <param name="dword">The dword.</param>
		/// <returns>System.UInt32.</returns>
		static public uint FlipDWord( uint dword )
		{
			ulong num = dword;
			// The ulong keeps bits shifted left by 24 from being lost before masking. For example,
			// 0x11223344 becomes 0x44332211.
			num = ( ( num << 24 ) & 0xFF000000 ) | ( ( num >> 24 ) & 0xFF ) |
				 ( ( num << 8 ) & 0xFF0000 ) | ( ( num >> 8 ) & 0xFF00 );
			return ( (uint) num );
		}

		/// <summary>
		/// Encodes the byte.
		/// </summary>
		/// <param name="s">The s.</param>
		/// <returns>System.Byte.</returns>
		static protected byte EncodeByte( byte s )
		{
			// Sends bit i of the input to bit bitPositions[i] of the result. The table is a
			// permutation, so all eight bits survive and the mapping is reversible.
			int bit, b;
			// Note that this list is reversed from ths one in DecodeByte 
			int[] bitPositions = new int[] { 7, 2, 5, 1, 6, 0, 3, 4 };

			int retVal = 0;
			for ( int i = 0; i < bitPositions.Length; i++ )
			{
				b = s;
				bit = ( b >> i ) & 1;
				bit <<= bitPositions[ i ];
				retVal = retVal | bit;
			}
			return ( (byte) retVal );
		}
		/// <summary>
		/// Decodes the byte.
		/// </summary>
		/// <param name="s">The s.</param>
		/// <returns>System.Byte.</returns>
		static protected byte DecodeByte( byte s )
		{
			// The two tables are inverse permutations of each other: EncodeByte sends bit i to
			// bitPositions[i], and this table sends each such position back to i. For example,
			// EncodeByte moves bit 0 to bit 7, and index 7 here moves it back to bit 0. Changing
			// either table requires changing the other.
			int bit, b;
			// Note that this list is reversed from ths one in Encode
			int[] bitPositions = new int[] { 5, 3, 1, 6, 7, 2, 4, 0 };

			int retVal = 0;
			for ( int i = 0; i < bitPositions.Length; i++ )
			{
				b = s;
				bit = ( b >> i ) & 1;
				bit <<= bitPositions[ i ];
				retVal = retVal | bit;
			}
			return ( (byte) retVal );
		}

		/// <summary>
		/// Encodes the buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="fromIndex">From index.</param>
		/// <param name="toIndex">To index.</param>
		static public void EncodeBuffer( byte[] buffer, int fromIndex, int toIndex )
		{
			// The loop runs to fromIndex + toIndex, so toIndex acts as a byte count, not an end
			// index.
			for ( int i = fromIndex; i < fromIndex + toIndex; i++ )
			{
				// XOR with the constant and the absolute index, then permute. DecodeBuffer undoes
				// these in reverse order and always counts its index from 0. A round trip
				// therefore holds only for blocks encoded starting at index 0.
				byte k = (byte) ( ( buffer[ i ] ^ 0x77 ) ^ ( i & 0xFF ) );
				buffer[ i ] = EncodeByte( k );
			}
		}

		/// <summary>
		/// Encodes the buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		static public void EncodeBuffer( byte[] buffer )
		{
			EncodeBuffer( buffer, 0, buffer.Length );
		}

		/// <summary>
		/// Gets the flash file device type.  Used by others.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <returns>MeldaVan.Eng.TelnoNex.PRIVALINDeviceType.</returns>
		public static PRIVALINDeviceType GetFlashFileDeviceType( string fileName )
		{
			PRIVALINDeviceType deviceType = PRIVALINDeviceType.FFT_Unknown;
			try
			{
				FlashEncoder fe = FlashEncoder.LoadFlashFileHeader( fileName );
				if ( fe != null )
				{
					deviceType = fe._DeviceType;
				}
			}
			catch ( Exception )
			{
				throw;
			}
			return ( deviceType );
		}

		/// <summary>
		/// Decodes the buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		protected void DecodeBuffer( byte[] buffer )
		{
			for ( int i = 0; i < buffer.Length; i++ )
			{
				byte k = DecodeByte( buffer[ i ] );
				// The inverse permutation must come before the XOR, which mirrors EncodeBuffer's
				// order of XOR then permute.
				buffer[ i ] = (byte) ( ( k ^ 0x77 ) ^ ( i & 0xFF ) );
			}
		}

		/// <summary>
		/// ASCIIs the hex to integer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="index">The index.</param>
		/// <param name="bytes">The bytes.</param>
		/// <returns>System.UInt32.</returns>
		protected uint AsciiHexToInteger( byte[] buffer, uint index, uint bytes )
		{
			try
			{

				uint retVal = 0;
				char[] hexDigits = new char[]
				{
					'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
				};

				// Only uppercase hex digits are matched; any other character adds 0 without an
				// error. For example, "1F" read as 2 digits gives 1*16 + 15 = 31.
				for ( int j = 0; j < bytes; j++ )
				{
					for ( byte i = 0; i < hexDigits.Length; i++ )
					{
						if ( buffer[ index + j ] == hexDigits[ i ] )
						{
							retVal += (uint) ( i * Math.Pow( 16.0, ( bytes - j - 1 ) ) );
							break;
						}
					}
				}
				return ( retVal );
			}
			catch ( ThreadAbortException )
			{
				return ( 0 );
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Decodes the S record line.
		/// </summary>
		/// <param name="line">The line.</param>
		/// <param name="addressSize">Size of the address.</param>
		/// <returns>SRecord.</returns>
		protected SRecord DecodeSRecordLine( byte[] line, TAddressSize addressSize )
		{
			SRecord record = new SRecord();
			try
			{

				// The line layout is 'S', type digit, 2-digit byte count, address, data, checksum.
				// The TAddressSize value is the number of address hex digits.
				uint bytecount = AsciiHexToInteger( line, 2, 2 );
				record.Address = AsciiHexToInteger( line, 4, (uint) addressSize );
				uint dataIndex = 4 + (uint) addressSize;
				// The byte count covers address bytes, data and the checksum byte. For example, an
				// S1 count of 0x13 (19) leaves 19 - 2 - 1 = 16 data bytes. The checksum itself is
				// not verified.
				int dataLength = (int) ( bytecount - (uint) addressSize / 2 - 1 );
				record.Data = new byte[ dataLength ];
				for ( uint i = 0; i < dataLength; i++ )
				{
					record.Data[ (int) i ] = (byte) AsciiHexToInteger( line, dataIndex + ( 2 * i ), 2 );
				}
				return ( record );
			}
			catch ( ThreadAbortException )
			{
				return ( null );
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Loads the S records.
		/// </summary>
		/// <param name="filename">The filename.</param>
		public void LoadSRecords( string filename )
		{
			StreamReader fileStreamReader = null;
			try
			{
				fileStreamReader = new StreamReader( filename );
				UTF8Encoding encoder = new UTF8Encoding();
				_Records = new List<SRecord>();

				while ( !fileStreamReader.EndOfStream )
				{
					string strLine = fileStreamReader.ReadLine();
					byte[] line = encoder.GetBytes( strLine );
					if ( line[ 0 ] != 'S' )
					{
						throw new Exception( "SRecord File Format error. Missing 'S' at the beginning of the record." );
					}
					// S0 lines are skipped and S9 ends the read, so anything after S9 is ignored.
					// Only S1, S2 and S3 records are kept; other types pass silently.
					if ( line[ 1 ] == '0' || line[ 1 ] == '9' )
					{
						if ( line[ 1 ] == '9' )
						{
							break;
						}
					}
					else
					{
						SRecord rec;
						if ( line[ 1 ] == '1' )
						{
							rec = DecodeSRecordLine( line, TAddressSize._16bit );
							_Records.Add( rec );
						}
						else if ( line[ 1 ] == '2' )
						{
							rec = DecodeSRecordLine( line, TAddressSize._24bit );
							_Records.Add( rec );
						}
						else if ( line[ 1 ] == '3' )
						{
							rec = DecodeSRecordLine( line, TAddressSize._32bit );
							_Records.Add( rec );
						}
					}
				}
			}
			catch ( ThreadAbortException )
			{
			}
			catch ( Exception )
			{
				throw;
			}
			finally
			{
				if ( fileStreamReader != null )
				{
					fileStreamReader.Close();
				}
			}
		}

		/// <summary>
		/// Reads the buffer.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <returns>System.Byte[].</returns>
		protected byte[] ReadBuffer( BinaryReader stream )
		{
			try
			{
				int len = stream.ReadInt32();
				// The 20 KiB cap (20480 bytes) rejects files whose length prefix is implausible
				// before a large buffer is allocated.
				if ( len > ( 20 * 1024 ) )
				{
					throw new Exception( "Error reading file. Most probable cause: The file is not an PRIVALIN FLASH file." );
				}
				byte[] buffer = new byte[ len ];
				stream.Read( buffer, 0, len );

				// The CRC covers the length prefix and then the still-encoded bytes, matching the
				// order WriteBuffer uses.
				_ReadCRC = Calc_CRC32( (uint) len, _ReadCRC );
				_ReadCRC = Calc_CRC32( buffer, _ReadCRC );

				return ( buffer );
			}
			catch ( ThreadAbortException )
			{
				return ( null );
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Decodes the read buffer.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <returns>System.Byte[].</returns>
		protected byte[] DecodeReadBuffer( BinaryReader stream )
		{
			try
			{
				byte[] buffer = ReadBuffer( stream );
				DecodeBuffer( buffer );
				return ( buffer );
			}
			catch ( ThreadAbortException )
			{
				return ( null );
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Decodes the read string.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <returns>System.String.</returns>
		protected string DecodeReadString( BinaryReader stream )
		{
			try
			{
				byte[] buffer = ReadBuffer( stream );
				DecodeBuffer( buffer );
				return ( Encoding.UTF8.GetString( buffer ) );
			}
			catch ( ThreadAbortException )
			{
				return ( "" );
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Decodes the read int.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <returns>System.UInt32.</returns>
		protected uint DecodeReadInt( BinaryReader stream )
		{
			try
			{
				byte[] buffer = ReadBuffer( stream );
				DecodeBuffer( buffer );
				// The decoded buffer must hold at least 4 bytes.
				int value = BitConverter.ToInt32( buffer, 0 );
				return ( (uint) value );
			}
			catch ( ThreadAbortException )
			{
				return ( 0 );
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Compares the versions.
		/// </summary>
		/// <param name="version1">The version1.</param>
		/// <param name="version2">The version2.</param>
		/// <returns>System.Int32.</returns>
		private int CompareVersions( uint version1, uint version2 )
		{
			// Byte 0 is the beta byte, and a nonzero value marks a beta. With only one side beta,
			// its beta byte is cleared before comparing, so a release ranks above its own beta.
			// For example, 0x01020001 against 0x01020000 returns -1.
			byte[] V1 = BitConverter.GetBytes( version1 );
			byte[] V2 = BitConverter.GetBytes( version2 );
			if ( version1 == version2 )
			{
				return ( 0 );
			}
			// Send beta versions to the bottom
			if ( V1[ 0 ] > 0 && V2[ 0 ] > 0 )
			{
				if ( version1 > version2 )
				{
					return ( 1 );
				}
				else
				{
					return ( -1 );
				}
			}
			else if ( V1[ 0 ] > 0 )
			{
				// Zero out the beta byte.  Any official version is higher then its
				// beta version.
				version1 &= 0xFFFFFF00;
				if ( version1 > version2 )
				{
					return ( 1 );
				}
				else
				{
					return ( -1 );
				}
			}
			else if ( V2[ 0 ] > 0 )
			{
				// Zero out the beta byte.  Any official version is higher then its
				// beta version.
				version2 &= 0xFFFFFF00;
				if ( version1 >= version2 )
				{
					return ( 1 );
				}
				else
				{
					return ( -1 );
				}
			}
			// Handle official releases
			if ( version1 >= version2 )
			{
				return ( 1 );
			}
			else
			{
				return ( -1 );
			}
		}

		/// <summary>
		/// Converts the version.
		/// </summary>
		/// <param name="version">The version.</param>
		/// <returns>System.String.</returns>
		public string ConvertVersion( uint version )
		{
			try
			{
				string retVal;

				if ( version == uint.MaxValue )
				{
					retVal = version.ToString();		// Avoid conversion.
				}
				else
				{
					char revision = ' ';
					string beta = "";
					byte[] v = BitConverter.GetBytes( version );
					// The layout is byte 3 major, byte 2 minor, byte 1 revision letter (1 = 'a')
					// and byte 0 beta flag. For example, 0x01020300 gives "1.02c", and 0x01020001
					// gives "1.02 Beta".
					if ( v[ 0 ] > 0 )
					{
						beta = " Beta";
					}
					if ( v[ 1 ] > 0 )
					{
						revision = (char) ( 'a' + ( v[ 1 ] - 1 ) );
					}
					retVal = v[ 3 ].ToString() + "." + v[ 2 ].ToString( "D2" ) + revision.ToString() + beta;
				}
				return ( retVal );
			}
			catch ( ThreadAbortException )
			{
				return ( "" );
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Writes the buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteBuffer( byte[] buffer, BinaryWriter stream )
		{
			try
			{
				int n = buffer.Length;
				// Length and data enter the CRC in the same order they are written. The data are
				// already encoded at this point.
				_WriteCRC = Calc_CRC32( BitConverter.GetBytes( n ), _WriteCRC );
				_WriteCRC = Calc_CRC32( buffer, _WriteCRC );
				stream.Write( n );
				stream.Write( buffer );
			}
			catch ( ThreadAbortException )
			{
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Encodes the write buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="stream">The stream.</param>
		protected void EncodeWriteBuffer( byte[] buffer, BinaryWriter stream )
		{
			try
			{
				EncodeBuffer( buffer );
				WriteBuffer( buffer, stream );
			}
			catch ( ThreadAbortException )
			{
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Encodes the write buffer.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <param name="stream">The stream.</param>
		protected void EncodeWriteBuffer( string str, BinaryWriter stream )
		{
			try
			{
				UTF8Encoding encoder = new UTF8Encoding();
				EncodeWriteBuffer( encoder.GetBytes( str ), stream );
			}
			catch ( ThreadAbortException )
			{
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Encodes the write buffer.
		/// </summary>
		/// <param name="n">The n.</param>
		/// <param name="stream">The stream.</param>
		protected void EncodeWriteBuffer( uint n, BinaryWriter stream )
		{
			try
			{
				EncodeWriteBuffer( BitConverter.GetBytes( n ), stream );
			}
			catch ( ThreadAbortException )
			{
			}
			catch ( Exception )
			{
				throw;
			}
		}

		/// <summary>
		/// Creates the flash file from S file.
		/// </summary>
		/// <param name="filePath">The file path.</param>
		/// <param name="outFile">The out file.</param>
		/// <param name="deviceClass">The device class.</param>
		/// <param name="label">The label.</param>
		/// <param name="version">The version.</param>
		/// <param name="comments">The comments.</param>
		/// <param name="detail">The detail.</param>
		/// <param name="pca">The pca.</param>
		/// <param name="motherboard">The motherboard.</param>
		public void CreateFlashFileFromSFile( string filePath, string outFile,
			PRIVALINDeviceType deviceClass, string label, string version, string comments,
			string detail, uint pca = 0, uint motherboard = 0 )
		{
			BinaryWriter stream = null;
			try
			{
				_WriteCRC = 0;
				if ( !File.Exists( filePath ) )
				{
					throw new Exception( "File " + filePath + " not found" );
				}
				LoadSRecords( filePath );
				stream = new BinaryWriter( File.Open( outFile, FileMode.Create ) );
				EncodeWriteBuffer( FLASH_HEADER, stream );
				// Always writes the latest format, so PCA and host board fields are always
				// present.
				EncodeWriteBuffer( FLASHFILEVERSION_LAST, stream );
				EncodeWriteBuffer( (uint) deviceClass, stream );
				EncodeWriteBuffer( pca, stream );
				EncodeWriteBuffer( motherboard, stream );
				EncodeWriteBuffer( label, stream );
				EncodeWriteBuffer( version, stream );
				EncodeWriteBuffer( comments, stream );
				// Load reads this slot back as RevisionHistory.
				EncodeWriteBuffer( detail, stream );
				uint recCount = (uint) _Records.Count;
				EncodeWriteBuffer( recCount, stream );
				for ( int i = 0; i < recCount; i++ )
				{
					SRecord rec = _Records[ i ];
					EncodeWriteBuffer( rec.Address, stream );
					// EncodeBuffer works in place, so the clone keeps _Records in plain form.
					EncodeWriteBuffer( (byte[]) rec.Data.Clone(), stream );
				}
				// The trailing CRC is written raw, outside WriteBuffer, so it is not part of its
				// own sum. Load reads it back with ReadUInt32.
				stream.Write( _WriteCRC );
			}
			catch ( ThreadAbortException )
			{
			}
			catch ( Exception )
			{
				throw;
			}
			finally
			{
				if ( stream != null )
				{
					stream.Close();
				}
			}
		}

		/// <summary>
		/// This function will sort the S records list
		/// to produce an S record list with a constant PageSize.
		/// Sorted records will fall on the start address
		/// of each page.  Unused bytes are padded with '0xFF'.
		/// </summary>
		/// <param name="pageSize">Size of the page.</param>
		public void CreatePagedSRecords( uint pageSize )
		{
			uint addr = 0;
			uint fileStart = uint.MaxValue;
			uint fileEnd = 0;
			ushort pageCount = 0;
			try
			{
				for ( int i = 0; i < RecordCount; i++ )
				{
					addr = _Records[ i ].Address;
					if ( fileStart > addr )
					{
						fileStart = addr;
					}
					// fileEnd is the inclusive last byte, hence Length - 1.
					addr += (uint) ( _Records[ i ].Data.Length - 1 );
					if ( fileEnd < addr )
					{
						fileEnd = addr;
					}
				}
				// An empty record list leaves fileStart above fileEnd and lands here.
				if ( fileStart > fileEnd )
				{
					throw new Exception( "No data to encode in S-Record list." );
				}
				// Make files start at a page boundary
				fileStart = fileStart - ( fileStart % pageSize );
				// Build a new list that will contain one record for each page.
				List<SRecord> sortedList = new List<SRecord>();
				// fileStart is first aligned down to a page. For example, pageSize 256 and lowest
				// address 0x1234 give 0x1200. The page count must fit in a ushort.
				pageCount = (ushort) ( 1 + ( fileEnd - fileStart ) / pageSize );
				sortedList.Capacity = pageCount;
				for ( int i = 0; i < pageCount; i++ )
				{
					SRecord rec = new SRecord();
					rec.Data = null;
					rec.Address = fileStart + (uint) ( i * pageSize );
					sortedList.Add( rec );
				}
				SRecord page = null;
				_FileSize = 0;
				// Move all data packets into their proper "page packet" by copying the 
				// packets that are equal to one packet or more into one or more pages.
				for ( int i = 0; i < RecordCount; i++ )
				{
					SRecord rec = _Records[ i ];
					for ( int k = 0; k < rec.Data.Length; k++ )
					{
						// Where records overlap, the later record's bytes overwrite the earlier
						// ones.
						uint offset = rec.Address + (uint) k - fileStart;
						uint pageIndex = offset / pageSize;
						uint pageOffset = offset % pageSize;
						page = sortedList[ (int) pageIndex ];
						if ( page.Data == null )
						{
							page.Data = new byte[ pageSize ];
							for ( int j = 0; j < pageSize; j++ )
							{
								page.Data[ j ] = 0xFF;
							}
						}
						page.Data[ pageOffset ] = rec.Data[ k ];
					}
				}
				// Build the final list but don't include any blank packets/pages.
				List<SRecord> finalList = new List<SRecord>();
				for ( int i = 0; i < sortedList.Count; i++ )
				{
					SRecord rec = sortedList[ i ];
					if ( rec.Data != null )
					{
						// Pages that stay entirely 0xFF are dropped, so gaps in the image produce
						// no records.
						bool allBlank = true;
						for ( int j = 0; j < rec.Data.Length; j++ )
						{
							if ( rec.Data[ j ] != 0xFF )
							{
								allBlank = false;
								break;
							}
						}
						if ( !allBlank )
						{
							finalList.Add( rec );
						}
					}
				}
				_Records = finalList;
				// RecordCount now reflects finalList. The end address is exclusive.
				_AddressRange = new FlashAddressRange( _Records[ 0 ].Address, _Records[ (int) RecordCount - 1 ].Address + (uint) _Records[ (int) RecordCount - 1 ].Data.Length );
			}
			catch ( ThreadAbortException )
			{
			}
			catch ( Exception )
			{
				throw;
			}
		}
		/// <summary>
		/// Provides a mechanism to dump a flash file in a human readable form.  This is a debugging function.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		protected void Dump( string fileName )
		{
			try
			{
				StreamWriter file = File.CreateText( fileName );
				for ( int i = 0; i < _Records.Count; i++ )
				{
					SRecord rec = _Records[ i ];
					file.Write( "[{0}] {1} - ", i.ToString( "X4" ), rec.Address.ToString( "X8" ) );
					if ( rec.Data != null )
					{
						for ( int j = 0; j < rec.Data.Length; j++ )
						{
							file.Write( rec.Data[ j ].ToString( "X2" ) );
						}
					}
					else
					{
						file.Write( "NULL" );
					}
					file.WriteLine();
				}
				file.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Creates the s file from binary file.
		/// </summary>
		/// <param name="binFileName">Name of the bin file.</param>
		/// <param name="startAddr">The start addr.</param>
		/// <param name="pagesize">The pagesize.</param>
		/// <returns>List&lt;System.String&gt;.</returns>
		static public List<string> CreateSFileFromBinaryFile( string binFileName, uint startAddr, uint pagesize )
		{
			byte[] buffer;
			long fileLen = 0;
			List<string> S_lines = new List<string>();
			uint chksum = 0;
			uint n_writeLen;
			using ( BinaryReader binaryReader = new BinaryReader( File.Open( binFileName, FileMode.Open ) ) )
			{

				// Pad to an even multiple of pagesize
				long baseLen = binaryReader.BaseStream.Length;
				// Rounds up to whole pages. For example, 1000 bytes with pagesize 256 gives 1024,
				// with 24 bytes of 0xFF padding.
				fileLen = ( baseLen + pagesize - 1 ) / pagesize;
				fileLen *= pagesize;
				buffer = new byte[ fileLen ];
				for ( int i = 0; i < baseLen; i++ )
				{
					buffer[ i ] = binaryReader.ReadByte();
				}
				for ( int i = (int) baseLen; i < fileLen; i++ )
				{
					buffer[ i ] = 0xFF;
				}
			}
			// The count byte covers 4 address bytes, the data and the checksum, so pagesize must
			// be at most 250 for it to fit in a byte.
			n_writeLen = pagesize + 5;
			S_lines.Clear();
			// The S0 line carries the start address and the padded length as 8-digit hex fields.
			string sBlockLen = String.Format( "S009{0,8:X8}{1,8:X8}00",
				startAddr, fileLen );
			S_lines.Add( sBlockLen );// Starting header
			byte[] writeBuf = new byte[ n_writeLen + 1 ];
			string recordLine = null;
			for ( uint addr = 0; addr < fileLen; addr += pagesize )
			{
				chksum = 0;
				byte[] addrArr = BitConverter.GetBytes( startAddr );
				// Build S3-Record
				writeBuf[ 0 ] = (byte) ( n_writeLen );
				// The address goes most significant byte first, taken from BitConverter's byte
				// order.
				writeBuf[ 1 ] = addrArr[ 3 ];
				writeBuf[ 2 ] = addrArr[ 2 ];
				writeBuf[ 3 ] = addrArr[ 1 ];
				writeBuf[ 4 ] = addrArr[ 0 ];
				for ( int i = 0; i < pagesize; i++ )
				{
					writeBuf[ 5 + i ] = buffer[ addr + i ];
				}
				recordLine = "S3";
				for ( int i = 0; i < n_writeLen; i++ )
				{
					chksum += writeBuf[ i ];
					recordLine += String.Format( "{0:X2}", writeBuf[ i ] );
				}
				// The appended checksum comes from re-parsing the hex line, which skips the
				// two-character prefix.
				uint check = VerifySRecCheckSum( recordLine );
				chksum = (byte) ( ~chksum );
				recordLine += String.Format( "{0:X2}", check );
				S_lines.Add( recordLine );
				startAddr += pagesize;
			}

			S_lines.Add( recordLine ); // Dummy last line since the bootloader ignores it.
			return ( S_lines );
		}

		/// <summary>
		/// Creates the web file from bin.  This is supported in the website.
		/// </summary>
		/// <param name="binFileName">Name of the bin file.</param>
		/// <param name="startAddr">The start addr.</param>
		/// <param name="pageSize">Size of the page.</param>
		/// <param name="devType">Type of the dev.</param>
		/// <param name="label">The label.</param>
		/// <param name="version">The version.</param>
		/// <param name="comments">The comments.</param>
		/// <param name="revHistory">The rev history.</param>
		/// <param name="pca">The pca.</param>
		/// <param name="motherboard">The motherboard.</param>
		/// <returns>List&lt;System.String&gt;.</returns>
		static public List<string> CreateWebFileFromBin( string binFileName, uint startAddr, uint pageSize,
			PRIVALINDeviceType devType, string label, string version, string comments, string revHistory, uint pca, uint motherboard )
		{
			// Byte substitution table (placeholder values).
			byte[] S_Table = new byte[ 256 ];
			for ( int i = 0; i < S_Table.Length; i++ )
			{
				S_Table[ i ] = (byte) i;
			}
			List<string> S_lines = new List<string>();
			S_lines.Add( String.Format( "#FILE:PRIVALIN-GARRIZA DEVICE FIRMWARE" ) );
			S_lines.Add( String.Format( "#TYPE:{0}", 1 ) );
			S_lines.Add( String.Format( "#PCA:{0}", pca ) );
			S_lines.Add( String.Format( "#MOTHERBOARD:{0}", motherboard ) );
			S_lines.Add( String.Format( "#VERSION:{0}", version.Trim() ) );
			S_lines.Add( String.Format( "#DEVICE:{0}", (int) devType ) );
			S_lines.Add( String.Format( "#LABEL:{0}", label.Trim() ) );
			uint chksum = 0;
			try
			{
				byte[] buffer;
				long fileLen = 0;
				using ( BinaryReader binaryReader = new BinaryReader( File.Open( binFileName, FileMode.Open ) ) )
				{

					// Pad to an even multiple of pagesize
					long baseLen = binaryReader.BaseStream.Length;
					fileLen = ( baseLen + pageSize - 1 ) / pageSize;
					fileLen *= pageSize;
					buffer = new byte[ fileLen ];
					for ( int i = 0; i < baseLen; i++ )
					{
						buffer[ i ] = binaryReader.ReadByte();
					}
					for ( int i = (int) baseLen; i < fileLen; i++ )
					{
						buffer[ i ] = 0xFF;
					}
				}

				uint n_writeLen = pageSize + 5;

				string sBlockLen = String.Format( "S009{0,8:X8}{1,8:X8}00", startAddr, fileLen );
				S_lines.Add( sBlockLen );
				byte[] writeBuf = new byte[ n_writeLen + 1 ];
				string recordLine = null;
				for ( uint addr = 0; addr < fileLen; addr += pageSize )
				{
					byte[] addrArr = BitConverter.GetBytes( startAddr );
					// Build S3-Record
					writeBuf[ 0 ] = (byte) ( n_writeLen );
					writeBuf[ 1 ] = addrArr[ 3 ];
					writeBuf[ 2 ] = addrArr[ 2 ];
					writeBuf[ 3 ] = addrArr[ 1 ];
					writeBuf[ 4 ] = addrArr[ 0 ];
					for ( int i = 0; i < pageSize; i++ )
					{
						writeBuf[ 5 + i ] = S_Table[ buffer[ addr + i ] ];
					}
					// The "E3" prefix is skipped by VerifySRecCheckSum just like "S3". The
					// checksum covers the bytes after table mapping.
					recordLine = "E3";
					chksum = 0;
					for ( int i = 0; i < n_writeLen; i++ )
					{
						byte temp = writeBuf[ i ];
						chksum += temp;
						recordLine += String.Format( "{0:X2}", temp );
					}
					uint check = VerifySRecCheckSum( recordLine );
					chksum = (byte) ( ~chksum );
					// A mismatch is only logged; the line is still emitted.
					if ( chksum != check )
					{
						Console.WriteLine( "CHECKSUM ERROR ADDR {2} {0:X2}/{1:X2}", check, chksum, addr );
					}
					// The checksum byte itself also passes through the table.
					recordLine += String.Format( "{0:X2}", S_Table[ check ] );
					S_lines.Add( recordLine );
					startAddr += pageSize;
				}
			}
			catch ( Exception ex )
			{
				AppConfig.LogEntry( ex );
				// Any failure, including a missing file, returns null rather than a partial list.
				return ( null );
			}
			return ( S_lines );
		}

		/// <summary>
		/// Verifies the s record check sum.
		/// </summary>
		/// <param name="line">The line.</param>
		/// <returns>System.UInt32.</returns>
		protected static uint VerifySRecCheckSum( string line )
		{
			uint chksum = 0;
			try
			{
				// Starts at 2 to skip the record type. It sums each hex pair and returns the low
				// byte of the ones' complement. For example, pairs 03 00 00 sum to 3, giving 0xFC.
				// An even number of digits must follow the prefix.
				for ( int i = 2; i < line.Length; i += 2 )
				{
					uint val = uint.Parse( line.Substring( i, 2 ), NumberStyles.AllowHexSpecifier );
					chksum += val;
				}
				chksum = (byte) ( ~chksum );
			}
			catch
			{
			}
			return ( chksum );
		}
	}
	#endregion
}
