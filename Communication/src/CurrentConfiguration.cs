using System;
using System.Collections.Generic;

namespace Communication {
    /// <summary>
    /// Supported communication modes
    /// </summary>
    public enum ComModeType
    {
        Serial,
        TCPUDP,
        BACnetIP,
        /// <summary>
        /// The device opens the link: the PC listens on Port, then it is the same as TCP_Server
        /// </summary>
        Passive
    }

    /// <summary>
    /// Supported communication protocols for ComModeType == TCPUDP
    /// </summary>
    public enum TCPUDPModeType
    {
        TCP_Server,
        TCP_Client,
        UDP
    }

    /// <summary>
    /// The communication settings that Configuration reads and writes
    /// </summary>
    [Serializable]
    public class CurrentConfiguration
    {
        public ComModeType ComMode { get; set; } = ComModeType.TCPUDP;
        public TCPUDPModeType TCPUDPMode { get; set; } = TCPUDPModeType.TCP_Client;
        public String PortName { get; set; } = "COM1";
        public Int32 BaudRate { get; set; } = 9600;
        public String IP { get; set; } = "127.0.0.1";
        public Int32 Port { get; set; } = 502;
        /// <summary>
        /// Address of the device, byte 0 of every frame
        /// </summary>
        public Byte DeviceAddr { get; set; } = 1;
        /// <summary>
        /// BACnet network number of the devices
        /// </summary>
        public UInt16 Network { get; set; } = 1;
        /// <summary>
        /// BACnet devices; the marked ones get the upload
        /// </summary>
        public List<DeviceCom> Devices { get; set; } = new List<DeviceCom>();
    }

    /// <summary>
    /// One BACnet/IP device
    /// </summary>
    [Serializable]
    public class DeviceCom
    {
        public Boolean Marked { get; set; }
        /// <summary>
        /// BACnet MAC address of the device
        /// </summary>
        public Byte Address { get; set; }
        public String IP { get; set; }
    }
}
