using System;

namespace cytaVel
{
    /// <summary>
    /// Where a device stands on the LAN.
    /// </summary>
    public enum DeviceStateType
    {
        Online,
        Offline,
        Assert,
        StuckInUpgrade
    }

    /// <summary>
    /// The virtual COM driver state of a device. InstallButDisabled carries the Install bit;
    /// NotInstall is not 0 so that NotInstall | Installing stands apart from every other state.
    /// </summary>
    [Flags]
    public enum DeviceDrverStateType
    {
        NotInstall = 0x01,
        Installing = 0x02,
        Install = 0x04,
        InstallButDisabled = 0x0C,
        Problem = 0x10
    }

    /// <summary>
    /// What the program is doing with a device.
    /// </summary>
    public enum DeviceStatusType
    {
        Idle,
        DetectingDriver,
        Upgrading
    }

    /// <summary>
    /// Serial port type and mode as the device reports them (0 RS232, 1 RS422/485).
    /// </summary>
    public enum SerialPortType
    {
        RS232 = 0,
        RS422485 = 1,
        RS232422485 = 2,
        IOPort = 3
    }

    public enum ParityType
    {
        NO_PARITY = 0
    }

    public enum StopBitsType
    {
        STOPBIT_1 = 0
    }

    public enum FlowControlType
    {
        NO_FLOWCONTROL = 0
    }

    public enum DuplexModeType
    {
        DUPLEX_MODE_NONE = 0
    }

    public enum NetworkProtocolType
    {
        RAW_TCP = 0,
        TELNET_RFC2217_SERVER = 1
    }

    /// <summary>
    /// A port's tunnel mode; every mode holding the On bit is tunnelling.
    /// </summary>
    [Flags]
    public enum TunnellingMode : uint
    {
        TunnellingModeOff = 0x00,
        TunnellingModeOn = 0x01,
        TunnellingModeOnDisconnected = 0x03,
        TunnellingModeSlaveOff = 0x04,
        TunnellingModeSlaveOn = 0x05
    }

    public enum ViewModeType
    {
        ViewModeList,
        ViewModeDetails,
        ViewModeIcon,
        ViewModeTiles
    }
}
