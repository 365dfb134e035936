using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BACnet;

namespace Communication
{
    /// <summary>
    /// The link to the device that Configuration.Current describes. Frames go out and come back
    /// inside the link's envelope: CRC-16 on Serial, a 6-byte header on TCP and UDP, BVLC and NPDU
    /// on BACnetIP.
    /// </summary>
    public static class Connection
    {
        /// <summary>
        /// How long Receive waits for a reply, in ms
        /// </summary>
        const Int32 replyTimeout = 1000;
        /// <summary>
        /// The silence that ends a serial reply, in ms
        /// </summary>
        const Int32 serialSilence = 50;
        /// <summary>
        /// How long TCP_Server and Passive wait for the device to connect, in ms
        /// </summary>
        const Int32 acceptTimeout = 10000;

        static ComModeType mode;
        static SerialPort serialPort;
        static Socket listener;
        static Socket socket;
        static Int32 interval;
        static Byte bacnetAddress;
        static String bacnetIP;

        /// <summary>
        /// Opens the link that Configuration.Current names. Returns false when it can't be opened,
        /// or throws then if throwErrors is true.
        /// </summary>
        public static Boolean ComOpen(Boolean throwErrors)
        {
            CurrentConfiguration c = Configuration.Current;
            interval = 0;
            mode = c.ComMode;
            try
            {
                if (mode == ComModeType.Serial)
                {
                    serialPort = new SerialPort(c.PortName, c.BaudRate, Parity.None, 8, StopBits.One);
                    serialPort.Open();
                }
                else if (mode == ComModeType.BACnetIP)
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                }
                else if (mode == ComModeType.TCPUDP && c.TCPUDPMode == TCPUDPModeType.UDP)
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.Connect(c.IP, c.Port);
                }
                else if (mode == ComModeType.TCPUDP && c.TCPUDPMode == TCPUDPModeType.TCP_Client)
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(c.IP, c.Port);
                }
                else
                {
                    // TCP_Server and Passive: the device connects to the PC.
                    listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    listener.Bind(new IPEndPoint(IPAddress.Any, c.Port));
                    listener.Listen(1);
                    if (!listener.Poll(acceptTimeout * 1000, SelectMode.SelectRead))
                        throw new TimeoutException("No device connected to port " + c.Port);
                    socket = listener.Accept();
                }
                if (socket != null) socket.ReceiveTimeout = replyTimeout;
                return true;
            }
            catch (Exception)
            {
                Close();
                if (throwErrors) throw;
                return false;
            }
        }

        /// <summary>
        /// Closes whatever is open.
        /// </summary>
        public static void Close()
        {
            if (serialPort != null) serialPort.Close();
            if (socket != null) socket.Close();
            if (listener != null) listener.Close();
            serialPort = null;
            socket = null;
            listener = null;
        }

        /// <summary>
        /// Pause before each later Send, until the next ComOpen
        /// </summary>
        public static void SetInterval(Int32 ms)
        {
            interval = ms;
        }

        /// <summary>
        /// The BACnet device that later frames go to
        /// </summary>
        public static void SetBACnetAddress(Byte address, String ip)
        {
            bacnetAddress = address;
            bacnetIP = ip;
        }

        /// <summary>
        /// Sends buf[0..len) in the link's envelope. The tag goes in the low byte of the TCP and
        /// UDP transaction id. A failed send shows as a missing reply.
        /// </summary>
        public static void Send(Byte[] buf, Int32 len, Byte tag)
        {
            Thread.Sleep(interval);
            try
            {
                if (mode == ComModeType.Serial)
                {
                    UInt16 crc = CRC16(buf, len);
                    serialPort.Write(buf, 0, len);
                    serialPort.Write(new Byte[] { (Byte)crc, (Byte)(crc >> 8) }, 0, 2);
                }
                else if (mode == ComModeType.BACnetIP)
                    socket.SendTo(BACnetIP.Pack(buf, len, Configuration.Current.Network, bacnetAddress),
                        new IPEndPoint(IPAddress.Parse(bacnetIP), BACnetIP.Port));
                else
                {
                    Byte[] data = new Byte[6 + len];
                    data[1] = tag;
                    data[4] = (Byte)(len >> 8);
                    data[5] = (Byte)len;
                    Array.Copy(buf, 0, data, 6, len);
                    socket.Send(data);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits for one reply, copies its frame into buf and its tag into tag, and returns the
        /// frame's length; 0 when nothing valid came in time.
        /// </summary>
        public static Int32 Receive(ref Byte[] buf, ref Byte tag)
        {
            Byte[] raw = new Byte[2048];
            Int32 n = 0, start = 6, len;
            try
            {
                if (mode == ComModeType.Serial)
                {
                    serialPort.ReadTimeout = replyTimeout;
                    try
                    {
                        while (n < raw.Length)
                        {
                            raw[n] = (Byte)serialPort.ReadByte();
                            n++;
                            serialPort.ReadTimeout = serialSilence;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                    if (n < 3 || CRC16(raw, n - 2) != (raw[n - 2] | raw[n - 1] << 8)) return 0;
                    start = 0;
                    len = n - 2;
                    tag = 0;
                }
                else if (mode == ComModeType.BACnetIP)
                {
                    n = socket.Receive(raw);
                    start = BACnetIP.Unpack(raw, n, bacnetAddress);
                    if (start < 0) return 0;
                    len = n - start;
                    tag = 0;
                }
                else
                {
                    if (socket.SocketType == SocketType.Dgram) n = socket.Receive(raw);
                    else
                    {
                        Fill(raw, 0, 6);
                        n = 6 + (raw[4] << 8 | raw[5]);
                        Fill(raw, 6, n - 6);
                    }
                    len = raw[4] << 8 | raw[5];
                    if (n < 6 || raw[2] != 0 || raw[3] != 0 || len != n - 6) return 0;
                    tag = raw[1];
                }
            }
            catch (Exception)
            {
                return 0;
            }
            Array.Copy(raw, start, buf, 0, len);
            return len;
        }

        /// <summary>
        /// Reads exactly count bytes of the TCP stream into raw at offset.
        /// </summary>
        static void Fill(Byte[] raw, Int32 offset, Int32 count)
        {
            while (count > 0)
            {
                Int32 r = socket.Receive(raw, offset, count, SocketFlags.None);
                if (r == 0) throw new SocketException((Int32)SocketError.ConnectionReset);
                offset += r;
                count -= r;
            }
        }

        /// <summary>
        /// CRC-16 of the serial link: polynomial 0xA001 reflected, start 0xFFFF
        /// </summary>
        static UInt16 CRC16(Byte[] buf, Int32 len)
        {
            UInt16 crc = 0xFFFF;
            for (Int32 i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (Int32 b = 0; b < 8; b++)
                    crc = (UInt16)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
