/*
 * Talks to a device over TCP and finds devices by UDP broadcast. A SessionEther opens a TCP
 * connection to the host name and port held in its CommPort. The Write overloads frame and send
 * bytes, ReadLine, ReadBinary and Flush poll the stream, and Query chains Flush, Write and
 * ReadLine into one request and reply. ScanForDevices is static: EtherBoard.ScanEthernetInterfaces
 * fills the shared _LocatorList with one entry per IPv4 address on Ethernet interfaces. One
 * LocatorThread per entry then broadcasts a discovery request and adds each answering board to
 * _DeviceList as a CommPort aimed at TCP port 1206, ready for a later Open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;

using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace MeldaVan.Eng.TelnoNex
{
    // ******************************************************************
    public class SessionEther : Session
    {
        // ******************************************************************
        private const byte TAG_CMD = 0xFF;
        private const byte TAG_STATUS = 0xFE;
        private const byte CMD_DISCOVER_TARGET = 2;
        /// <summary>
        /// TCP port stored in each discovered CommPort's Address, so Open connects there; discovery
        /// itself uses EtherBoard.PORT instead.
        /// </summary>
        private const int DEVICE_PORT = 1206;

        /// <summary>
        /// Both are set by Open and used by the reads and writes, so they stay null until Open
        /// succeeds and most members need Open first.
        /// </summary>
        protected System.Net.Sockets.TcpClient _TCPClient;
        protected System.Net.Sockets.NetworkStream _NetStream;

        // ******************************************************************
        public SessionEther(CommPort port) : base(port) { }

        // ******************************************************************
        public override void Open()
        {
            // TcpClient's constructor resolves Port.Name and connects at once; NoDelay disables
            // Nagle batching so short commands leave immediately instead of waiting to be
            // combined.
            try
            {
                // ******************************************************************
                _TCPClient = new TcpClient(Port.Name, Port.Address)
                {
                    SendBufferSize = BUFFERSIZE,
                    NoDelay = true
                };
                if (_TCPClient.NoDelay == false) throw new Exception("Error setting TCP no delay .");
                // Linger is turned off so Close does not block waiting for unsent data.
                _TCPClient.LingerState = new LingerOption(false, 0);
                _NetStream = _TCPClient.GetStream();
            }
            catch (Exception)
            {
                // Any failure, the NoDelay check included, is replaced by this one message, so the
                // inner exception's detail is not passed on.
                throw new Exception("Error openning an ETHERNET connection to the device.");
            }
        }

        // ******************************************************************
        public override bool IsOpen()
        {
            // Connected reflects the state at the last socket operation, so a peer that dropped
            // can still read as open until the next read or write.
            if (_TCPClient == null)
                return false;
            else
                return _TCPClient.Connected;
        }

        // ******************************************************************
        public override void Close()
        {
            try
            {
                // The client is closed before its stream, and any exception raised while closing
                // is swallowed.
                if (_TCPClient != null)
                {
                    _TCPClient.Close();
                    _NetStream.Close();
                }
            }
            catch (Exception /*ex*/) { }
        }

        // ******************************************************************
        public override void Flush()
        {
            // Drains and discards incoming bytes until 15 ms pass with nothing new. The start time
            // resets whenever bytes were read, so data arriving at 10 ms pushes the end to about
            // 25 ms, and a device that keeps sending keeps the loop running.
            string buffer = string.Empty;
            int available = 0;

            double timeoutMS = 15;
            double timeElapsedMS = 0;
            DateTime timeStartTime = DateTime.Now;
            try
            {
                do
                {
                    available = _TCPClient.Available;
                    if (available > 0)
                    {
                        while (available > 0)
                        {
                            int c = _NetStream.ReadByte();
                            buffer += ((char)c).ToString();
                            available--;
                        }
                        timeStartTime = DateTime.Now;
                    }
                    Thread.Sleep(1);
                    timeElapsedMS = (DateTime.Now - timeStartTime).TotalMilliseconds;
                } while (timeElapsedMS < timeoutMS);
            }
            catch (Exception)
            {
            }
        }

        // ******************************************************************
        public override void IOTimeout(double timeout = 2000)
        {
            // Both values are in milliseconds, truncated to whole ms; ReadLine and ReadBinary
            // overwrite ReceiveTimeout with their own argument.
            _TCPClient.ReceiveTimeout = (int)timeout;
            _TCPClient.SendTimeout = (int)timeout;
        }

        // ******************************************************************
        public override int BytesAvailable()
        {
            int nAvail = 0;
            try
            {
                // If Available throws, 0 is reported instead of an exception.
                nAvail = _TCPClient.Available;
            }
            catch (Exception /*ex*/)
            {
                nAvail = 0;
            }
            return nAvail;
        }

        // ******************************************************************
        public override byte ReadByte()
        {
            // Blocks up to ReceiveTimeout; NetworkStream's -1 end-of-stream value becomes 255
            // through the byte cast.
            return (byte)_NetStream.ReadByte();
        }

        // ******************************************************************
        public override byte[] ReadBinary(int count, double timeout = 2000)
        {
            // The returned array is always BUFFERSIZE long, not count long; only the bytes
            // actually read are filled, so callers rely on count themselves.
            byte[] buffer = new byte[BUFFERSIZE];
            int index = 0;

            DateTime timeStartTime = DateTime.Now;
            double timeElapsedMs = 0;
            int nRead = 0;
            int nTotal = 0;

            _TCPClient.ReceiveTimeout = (int)timeout;
            //get the response back
            do
            {
                // The deadline runs from the start of the call and is not extended when data
                // arrives.
                timeElapsedMs = (DateTime.Now - timeStartTime).TotalMilliseconds;

                if (_NetStream.DataAvailable == true)
                {
                    // Asks only for the bytes still missing, so anything beyond count stays in the
                    // stream for the next read.
                    nRead = _NetStream.Read(buffer, index, count - nTotal);
                    index += nRead;
                    nTotal += nRead;
                    if (nTotal >= count) break;
                }
                Thread.Sleep(1);
            } while (timeElapsedMs < timeout);
            // Only an empty read is an error: with count 10 and 6 bytes received before the
            // deadline, the buffer comes back holding those 6 and no exception is raised.
            if (nTotal == 0) throw new Exception("Read timeout");
            return buffer;
        }

        // ******************************************************************
        public override string Query(string str, double timeout = 2000)
        {
            // retries starts at 1, so the exchange runs once; its own exception is dropped and
            // replaced by one naming the command text.
            int retries = 1;
            while (retries-- > 0)
            {
                try
                {
                    // Flushing first discards stale bytes so the line read back answers this
                    // command and not an earlier one.
                    Flush();
                    Write(str);
                    return ReadLine(timeout);
                }
                catch (Exception)
                {
                }
            }
            throw new Exception(string.Format("Ethernet query timeout: {0}", str));
        }

        // ******************************************************************
        public override int Write(byte ch)
        {
            byte[] buff = new byte[] { ch };
            return Write(buff);
        }

        // ******************************************************************
        public override int Write(string str)
        {
            try
            {
                // Text goes out as UTF-8 through the byte[] overload, so it gets the same framing.
                byte[] buff = Encoding.UTF8.GetBytes(str);
                return Write(buff);
            }
            catch
            {
                throw;
            }
        }


        // ******************************************************************
        public override int Write(byte[] buff)
        {
            try
            {
                int retries = 3;
                // For EMCENTERether ports the packet is the UTF-8 prefix, the payload and a line
                // feed (10): prefix "AB" with payload {0x31} gives 'A','B',0x31,0x0A and a return
                // of 4. Other port types send the payload alone.
                byte[] packet = Encoding.UTF8.GetBytes(Port.Prefix);
                if (Port.Type == CommPort.PortType.EMCENTERether)
                {
                    // Offsets use the prefix's character count, which equals its UTF-8 byte count
                    // only when the prefix is ASCII.
                    Array.Resize(ref packet, Port.Prefix.Length + buff.Length + 1);
                    buff.CopyTo(packet, Port.Prefix.Length);
                    packet[Port.Prefix.Length + buff.Length] = 10;
                }
                else
                {
                    Array.Resize(ref packet, buff.Length);
                    buff.CopyTo(packet, 0);
                }
                // Up to three attempts are made; the third failure is rethrown, and the value
                // returned counts the framing bytes as well.
                do
                {
                    try
                    {
                        _NetStream.Write(packet, 0, packet.Length);
                        return packet.Length;
                    }
                    catch
                    {
                        retries--;
                        if (retries == 0) throw;
                    }
                } while (retries > 0);
                return 0;
            }
            catch
            {
                throw;
            }
        }

        // ******************************************************************
        public override string ReadLine(double timeout = 2000)
        {
            // Reads whatever bytes are already available one at a time and returns at the first
            // line feed, which is left out while a carriage return is kept. "OK" plus CR LF yields
            // "OK" plus CR, and bytes after the line feed stay queued for the next read.
            string buff = string.Empty;
            int ch = 0;
            int count = 0;

            DateTime timeStartTime = DateTime.Now;
            double timeElapsedMs = 0;

            _TCPClient.ReceiveTimeout = (int)timeout;
            do
            {
                timeElapsedMs = (DateTime.Now - timeStartTime).TotalMilliseconds;
                try
                {
                    count = _TCPClient.Available;
                    while (count > 0)
                    {
                        ch = _NetStream.ReadByte();
                        // Zero bytes are dropped, and every other byte maps straight to one char
                        // without UTF-8 decoding.
                        if (ch == '\x0A')
                        {
                            return buff;
                        }
                        else if (ch > 0)
                        {
                            buff = buff + ((char)ch).ToString();
                        }
                        count--;
                    }
                }
                catch
                {
                    throw;
                }
                // The limit covers the whole call and is not extended by incoming data; a line not
                // finished within timeout ms raises Read timeout and its partial text is lost.
                Thread.Sleep(1);
            } while (timeElapsedMs <= timeout);
            throw new Exception("Read timeout");
        }

        // ******************************************************************
        public override bool Ping(double timeout = 2000)
        {
            // Sends an ICMP echo, not a TCP probe, to the host in Port.Name with timeout in ms. On
            // success the reply details are printed to the console and true is returned; any other
            // status or exception returns false.
            try
            {
                // ******************************************************************
                using (Ping pingSender = new Ping())
                {
                    PingOptions pingOptions = new PingOptions();
                    pingOptions.DontFragment = true;
                    string data = "Contoso Flash Upgrade - Ping";
                    byte[] buff = Encoding.ASCII.GetBytes(data);


                    // ******************************************************************
                    PingReply reply = pingSender.Send(this.Port.Name, (int)timeout, buff, pingOptions);
                    if (reply.Status == IPStatus.Success)
                    {
                        Console.WriteLine("Address: {0}", reply.Address.ToString());
                        Console.WriteLine("RoundTrip time: {0}", reply.RoundtripTime);
                        Console.WriteLine("Time to live: {0}", reply.Options.Ttl);
                        Console.WriteLine("Don't fragment: {0}", reply.Options.DontFragment);
                        Console.WriteLine("Buffer size: {0}", reply.Buffer.Length);
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        // ******************************************************************
        private static Thread _LocatorThread = null;

        // ******************************************************************
        static public List<EtherBoard> _LocatorList = new List<EtherBoard>();

        // ******************************************************************
        static public List<CommPort> ScanForDevices()
        {
            // The shared lists are refilled in place: ScanEthernetInterfaces rebuilds
            // _LocatorList, _DeviceList is cleared, and one LocatorThread per local IPv4 address
            // runs in parallel.
            try
            {
                // ******************************************************************
                EtherBoard.ScanEthernetInterfaces();

                // ******************************************************************
                _DeviceList.Clear();
                List<Thread> threads = new List<Thread>();
                foreach (EtherBoard ether in _LocatorList)
                {
                    // _LocatorThread keeps only the last thread started; the local list is what
                    // gets joined.
                    _LocatorThread = new Thread(LocatorThread) { Name = "Contoso BoardPCA EtherBoard Thread" };
                    _LocatorThread.Start(ether);
                    threads.Add(_LocatorThread);
                }
                // Each thread listens until 250 ms pass without a datagram, so a scan takes at
                // least 750 ms and longer while replies keep coming.
                Thread.Sleep(750);
                threads.ForEach(thread => thread.Join());
            }
            catch
            {
            }
            // The shared _DeviceList itself is returned, not a copy, holding whatever was found
            // even if the scan threw.
            return _DeviceList;
        }

        // ******************************************************************
        protected static void LocatorThread(object obj)
        {
            // Runs once per local address: binds a UDP socket on EtherBoard.PORT, broadcasts one
            // discovery request to the subnet and adds each valid reply to _DeviceList.
            EtherBoard locator = (EtherBoard)obj;
            Socket sock = null;
            try
            {
                // ******************************************************************
                byte[] request = { TAG_CMD, 4, CMD_DISCOVER_TARGET, 0 };
                // The last byte is TAG_CMD minus 4, 0xFF - 4 = 0xFB, so the request sent is FF 04
                // 02 FB.
                request[3] = TAG_CMD - 4;

                // ******************************************************************
                byte[] buff = new byte[256];
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                {
                    EnableBroadcast = true,
                    MulticastLoopback = false
                };
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                sock.Blocking = true;

                // ******************************************************************
                EndPoint ep = new IPEndPoint(new IPAddress(locator._NICAddr), EtherBoard.PORT);
                // Binding to this NIC's own address ties the broadcast and its replies to that
                // interface.
                sock.Bind(ep);

                // ******************************************************************
                byte[] broadcastAddress = new byte[] { locator._IP4Address[0],
                                         locator._IP4Address[1],
                                         locator._IP4Address[2],
                                         locator._IP4Address[3] };  //send to yourself too...
                if (locator._IP4Mask[2] == 0) broadcastAddress[2] = 0xFF;
                if (locator._IP4Mask[3] == 0) broadcastAddress[3] = 0xFF;

                // ******************************************************************
                IPEndPoint broadcastEndPoint = new IPEndPoint(new IPAddress(broadcastAddress), EtherBoard.PORT);
                sock.SendTo(request, broadcastEndPoint);

                // ******************************************************************
                bool bound = sock.IsBound;

                // ******************************************************************
                ep = new IPEndPoint(new IPAddress(locator._IP4Address), EtherBoard.PORT);
                double timeElapsedMs = 0;
                DateTime timeStartTime = DateTime.Now;
                do
                {
                    // Poll waits 1000 microseconds, that is 1 ms, for a datagram before the
                    // elapsed time is checked.
                    if (sock.Poll(1000, SelectMode.SelectRead) == true)
                    {
                        // ReceiveFrom replaces ep with the sender's endpoint, whose address
                        // becomes port.Name once the ":port" suffix is cut off.
                        int count = sock.ReceiveFrom(buff, ref ep);
                        // Replies under 5 bytes or with a second byte of 82 or less are skipped;
                        // the request's own second byte is 4, so an echoed request is skipped too.
                        if (count > 4 && buff[1] > 82)
                        {
                            // ******************************************************************
                            CommPort port = new CommPort();
                            string name = ep.ToString();
                            string ip = string.Format("{0:D}.{1:D}.{2:D}.{3:D}", buff[5], buff[6], buff[7], buff[8]);
                            port.Name = name.Remove(name.IndexOf(':'));

                            // ******************************************************************
                            int i = 0;
                            // The description is the ASCII text from offset 19 up to the first
                            // NUL, at most 63 bytes.
                            for (; buff[19 + i] != '\0' && i < 63; i++) ;
                            port.Description = Encoding.ASCII.GetString(buff, 19, i);
                            port.Type = CommPort.PortType.ETHER;
                            port.Address = DEVICE_PORT;
                            // Locked because several locator threads add to this list at the same
                            // time.
                            lock (_DeviceList)
                                _DeviceList.Add(port);
                            AppConfig.LogEntry(string.Format("Found port: {0}", port));
                        }
                        // The 250 ms window restarts after every datagram, accepted or not, so the
                        // thread ends only after 250 ms of silence.
                        timeStartTime = DateTime.Now;
                    }
                    timeElapsedMs = (DateTime.Now - timeStartTime).TotalMilliseconds;
                }
                while (timeElapsedMs < 250);
            }
            catch (Exception ex)
            {
                // Errors are logged and end only this thread; finally closes the socket either
                // way.
                AppConfig.LogEntry(ex);
            }
            finally
            {
                if (sock != null) sock.Close();
            }
        }

        // ******************************************************************
        public class EtherBoard : INotifyPropertyChanged
        {
            /// <summary>
            /// One local IPv4 address: address, mask and the address the discovery socket binds to,
            /// which ScanEthernetInterfaces fills with the same bytes as the address.
            /// </summary>
            public byte[] _IP4Address;
            public byte[] _IP4Mask;
            public byte[] _NICAddr;

            // ******************************************************************
            public const int PORT = 23;

            // ******************************************************************
            public event PropertyChangedEventHandler PropertyChanged;

            // ******************************************************************
            protected void OnPropertyChanged(string name)
            {
                PropertyChangedEventHandler handler = this.PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }

            public String IP
            {
                get
                {
                    try
                    {
                        return new IPAddress(_IP4Address).ToString();
                    }
                    catch
                    {
                        return "0.0.0.0";
                    }
                }
            }
            // ******************************************************************

            public String MASK
            {
                get
                {
                    try
                    {
                        return new IPAddress(_IP4Mask).ToString();
                    }
                    catch
                    {
                        return "0.0.0.0";
                    }
                }
            }

            public string _Description = string.Empty;
            public String ID
            {
                get
                {
                    return _Description;
                }
            }

            public override string ToString()
            {
                return IP + "/" + MASK;
            }

            // ******************************************************************
            public static void ScanEthernetInterfaces()
            {
                // Keeps only interfaces of type Ethernet, so wireless and loopback adapters are
                // not scanned. Each of their IPv4 unicast addresses becomes one entry, and an
                // interface that throws is skipped without stopping the rest.
                try
                {
                    // ******************************************************************
                    _LocatorList.Clear();

                    // ******************************************************************
                    foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        try
                        {
                            if (iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                            {
                                IPInterfaceProperties properties = iface.GetIPProperties();
                                UnicastIPAddressInformationCollection unicastAddresses = properties.UnicastAddresses;
                                if (unicastAddresses != null)
                                {
                                    foreach (UnicastIPAddressInformation unicastAddress in unicastAddresses)
                                    {
                                        if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            EtherBoard locator = new EtherBoard
                                            {
                                                _Description = string.Format("{0} - {1} {2}", iface.Name, iface.Description, iface.Id),
                                                _IP4Address = unicastAddress.Address.GetAddressBytes(),
                                                _IP4Mask = unicastAddress.IPv4Mask.GetAddressBytes(),
                                                _NICAddr = unicastAddress.Address.GetAddressBytes()
                                            };
                                            _LocatorList.Add(locator);
                                            AppConfig.LogEntry("Found NIC: " + locator);
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            //ignore
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while listing interfaces is logged and leaves _LocatorList empty.
                    AppConfig.LogEntry(ex);
                }
            }
        }
    }
}
