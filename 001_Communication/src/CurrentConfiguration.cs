namespace Communication {
    /// <summary>
    /// Supported communication modes
    /// </summary>
    public enum ComModeType
    {
        Serial,
        TCPUDP,
        BACnetIP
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

}
