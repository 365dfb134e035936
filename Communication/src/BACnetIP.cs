using System;

namespace BACnet
{
    /// <summary>
    /// BACnet/IP framing: a BVLC Original-Unicast-NPDU to UDP port 47808 of the device, with an
    /// NPDU that names the device's network (DNET) and MAC address (DADR).
    /// </summary>
    public static class BACnetIP
    {
        /// <summary>
        /// UDP port of BACnet/IP (0xBAC0)
        /// </summary>
        public const Int32 Port = 0xBAC0;

        /// <summary>
        /// Wraps buf[0..len) for the device at address on network.
        /// </summary>
        public static Byte[] Pack(Byte[] buf, Int32 len, UInt16 network, Byte address)
        {
            Byte[] datagram = new Byte[11 + len];
            Byte[] head = { 0x81, 0x0A, (Byte)(datagram.Length >> 8), (Byte)datagram.Length,
                0x01, 0x20, (Byte)(network >> 8), (Byte)network, 0x01, address, 0xFF };
            head.CopyTo(datagram, 0);
            Array.Copy(buf, 0, datagram, 11, len);
            return datagram;
        }

        /// <summary>
        /// Returns the offset of the frame in a reply of n bytes from the device at address, or -1
        /// when it is no such reply.
        /// </summary>
        public static Int32 Unpack(Byte[] datagram, Int32 n, Byte address)
        {
            if (n < 10 || datagram[0] != 0x81 || datagram[1] != 0x0A || (datagram[2] << 8 | datagram[3]) != n
                || datagram[4] != 0x01 || datagram[5] != 0x08 || datagram[8] != 0x01 || datagram[9] != address)
                return -1;
            return 10;
        }
    }
}
