// Stand-in for the device (hardware, not here). It answers identify (function 0x11) with its
// name and writes each upload block (function 0x4a) at its offset into an image file, over one
// link mode, until it is stopped. Frames for another address get no answer.
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Device
{
    static class Program
    {
        static String name;
        static Byte address;
        static String image;

        /// <summary>
        /// Device.exe MODE WHERE NAME ADDRESS IMAGE, where MODE WHERE is one of
        /// serial PORT:BAUD, tcp-listen IP:PORT, tcp-connect IP:PORT, udp IP:PORT,
        /// bacnet IP:MAC (on UDP port 47808).
        /// </summary>
        static void Main(String[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Device.exe serial|tcp-listen|tcp-connect|udp|bacnet PORT:BAUD|IP:PORT|IP:MAC NAME ADDRESS IMAGE");
                Environment.Exit(2);
            }
            Int32 colon = args[1].LastIndexOf(':');
            String where = args[1].Substring(0, colon);
            Int32 number = Int32.Parse(args[1].Substring(colon + 1));
            name = args[2];
            address = Byte.Parse(args[3]);
            image = args[4];
            if (args[0] == "serial") Serial(where, number);
            else if (args[0] == "udp" || args[0] == "bacnet") Datagrams(args[0] == "bacnet", where, number);
            else Stream(args[0] == "tcp-listen", where, number);
        }

        /// <summary>
        /// The reply to frame[0..len), or null when there is none.
        /// </summary>
        static Byte[] Answer(Byte[] frame, Int32 start, Int32 len)
        {
            if (len < 2 || frame[start] != address) return null;
            if (frame[start + 1] == 0x11)
            {
                Byte[] reply = new Byte[18];
                reply[0] = address;
                reply[1] = 0x11;
                reply[2] = 15;
                for (Int32 i = 0; i < name.Length && i < 11; i++) reply[7 + i] = (Byte)name[i];
                return reply;
            }
            if (frame[start + 1] != 0x4a || len < 6) return null;
            Int32 offset = frame[start + 2] | frame[start + 3] << 8 | frame[start + 4] << 16 | frame[start + 5] << 24;
            using (FileStream fs = new FileStream(image, offset == 0 ? FileMode.Create : FileMode.OpenOrCreate))
            {
                fs.Position = offset;
                fs.Write(frame, start + 6, len - 6);
            }
            return new Byte[] { address, 0x4a, frame[start + 2], frame[start + 3], frame[start + 4], frame[start + 5] };
        }

        static Byte[] Join(Byte[] head, Byte[] reply)
        {
            Byte[] data = new Byte[head.Length + reply.Length];
            head.CopyTo(data, 0);
            reply.CopyTo(data, head.Length);
            return data;
        }

        /// <summary>
        /// Frame and CRC-16 (0xA001 reflected, start 0xFFFF, low byte first); a frame ends after
        /// 50 ms of silence.
        /// </summary>
        static void Serial(String port, Int32 baud)
        {
            SerialPort serialPort = new SerialPort(port, baud, Parity.None, 8, StopBits.One);
            serialPort.Open();
            Console.WriteLine("Device ready");
            Byte[] buf = new Byte[2048];
            while (true)
            {
                Int32 n = 0;
                serialPort.ReadTimeout = SerialPort.InfiniteTimeout;
                try
                {
                    while (n < buf.Length)
                    {
                        buf[n] = (Byte)serialPort.ReadByte();
                        n++;
                        serialPort.ReadTimeout = 50;
                    }
                }
                catch (TimeoutException)
                {
                }
                if (n < 3 || Crc(buf, n - 2) != (buf[n - 2] | buf[n - 1] << 8)) continue;
                Byte[] reply = Answer(buf, 0, n - 2);
                if (reply == null) continue;
                UInt16 crc = Crc(reply, reply.Length);
                Byte[] data = Join(reply, new Byte[] { (Byte)crc, (Byte)(crc >> 8) });
                serialPort.Write(data, 0, data.Length);
            }
        }

        static UInt16 Crc(Byte[] buf, Int32 len)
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

        /// <summary>
        /// 6-byte header (transaction id, protocol id, length) and frame over TCP; one link after
        /// another. Connecting out, it keeps trying until it gets through.
        /// </summary>
        static void Stream(Boolean listen, String ip, Int32 port)
        {
            TcpListener listener = null;
            if (listen)
            {
                listener = new TcpListener(IPAddress.Parse(ip), port);
                listener.Start();
            }
            Console.WriteLine("Device ready");
            while (true)
            {
                TcpClient client;
                if (listen) client = listener.AcceptTcpClient();
                else
                {
                    client = new TcpClient();
                    try
                    {
                        client.Connect(ip, port);
                    }
                    catch (SocketException)
                    {
                        client.Close();
                        Thread.Sleep(100);
                        continue;
                    }
                }
                NetworkStream stream = client.GetStream();
                Byte[] head = new Byte[6];
                try
                {
                    while (Fill(stream, head))
                    {
                        Byte[] frame = new Byte[head[4] << 8 | head[5]];
                        if (!Fill(stream, frame)) break;
                        Byte[] reply = Answer(frame, 0, frame.Length);
                        if (reply == null) continue;
                        Byte[] data = Join(new Byte[] { head[0], head[1], head[2], head[3], 0, (Byte)reply.Length }, reply);
                        stream.Write(data, 0, data.Length);
                    }
                }
                catch (IOException)
                {
                }
                client.Close();
            }
        }

        static Boolean Fill(NetworkStream stream, Byte[] buf)
        {
            for (Int32 n = 0, r; n < buf.Length; n += r)
                if ((r = stream.Read(buf, n, buf.Length - n)) == 0) return false;
            return true;
        }

        /// <summary>
        /// UDP: the 6-byte header and frame in one datagram. BACnet/IP: BVLC and NPDU to this MAC
        /// address; the reply names it as SADR on the request's network.
        /// </summary>
        static void Datagrams(Boolean bacnet, String ip, Int32 number)
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), bacnet ? 0xBAC0 : number));
            Console.WriteLine("Device ready");
            while (true)
            {
                IPEndPoint from = null;
                Byte[] d = udp.Receive(ref from);
                Int32 start = bacnet ? 11 : 6;
                if (d.Length < start) continue;
                if (bacnet && (d[0] != 0x81 || d[1] != 0x0A || d[4] != 0x01 || d[5] != 0x20 || d[8] != 1 || d[9] != number)) continue;
                Byte[] reply = Answer(d, start, d.Length - start);
                if (reply == null) continue;
                Byte[] head = bacnet
                    ? new Byte[] { 0x81, 0x0A, 0, (Byte)(10 + reply.Length), 0x01, 0x08, d[6], d[7], 0x01, (Byte)number }
                    : new Byte[] { d[0], d[1], d[2], d[3], 0, (Byte)reply.Length };
                Byte[] data = Join(head, reply);
                udp.Send(data, data.Length, from);
            }
        }
    }
}
