// Stand-in for the IVI VISA.NET shared components (Ivi.Visa): the enums the library uses. The
// library casts native VISA values straight into these types and back, so each value is the VISA
// code (VPP-4.3) for it.
using System;

namespace Ivi.Visa
{
    public enum NativeVisaAttribute
    {
        ResourceClass = unchecked((int)0xBFFF0001),
        ResourceName = unchecked((int)0xBFFF0002),
        ResourceLockState = 0x3FFF0004,
        QueueLength = 0x3FFF0005,
        SendEndEnabled = 0x3FFF0016,
        TerminationCharacter = 0x3FFF0018,
        TimeoutValue = 0x3FFF001A,
        GpibReadAddrToggle = 0x3FFF001B,
        IOProtocol = 0x3FFF001C,
        AllowDmaOperation = 0x3FFF001E,
        Baud = 0x3FFF0021,
        Databits = 0x3FFF0022,
        Parity = 0x3FFF0023,
        Stopbits = 0x3FFF0024,
        AsrlFlowCntrl = 0x3FFF0025,
        TerminationCharacterEnabled = 0x3FFF0038,
        ManfName = unchecked((int)0xBFFF0072),
        UsbManufacturerName = ManfName,
        ModelName = unchecked((int)0xBFFF0077),
        UsbModelName = ModelName,
        AsrlAvailNum = 0x3FFF00AC,
        AsrlCtsState = 0x3FFF00AE,
        AsrlDcdState = 0x3FFF00AF,
        AsrlDsrState = 0x3FFF00B1,
        AsrlDtrState = 0x3FFF00B2,
        AsrlEndin = 0x3FFF00B3,
        AsrlEndout = 0x3FFF00B4,
        AsrlReplaceChar = 0x3FFF00BE,
        AsrlRiState = 0x3FFF00BF,
        AsrlRtsState = 0x3FFF00C0,
        AsrlXonChar = 0x3FFF00C1,
        AsrlXoffChar = 0x3FFF00C2,
        ManfId = 0x3FFF00D9,
        UsbManufacturerId = ManfId,
        ModelCode = 0x3FFF00DF,
        UsbModelCode = ModelCode,
        HardwareInterfaceName = unchecked((int)0xBFFF00E9),
        InterfaceInstanceName = HardwareInterfaceName,
        HardwareInterfaceType = 0x3FFF0171,
        PrimaryAddress = 0x3FFF0172,
        SecondaryAddress = 0x3FFF0173,
        HardwareInterfaceNumber = 0x3FFF0176,
        GpibRenState = 0x3FFF0181,
        GpibUnaddrEn = 0x3FFF0184,
        TcpipAddress = unchecked((int)0xBFFF0195),
        TcpipHostname = unchecked((int)0xBFFF0196),
        TcpipPort = 0x3FFF0197,
        TcpipNodelay = 0x3FFF019A,
        TcpipKeepAlive = 0x3FFF019B,
        Usb4882 = 0x3FFF019F,
        UsbSerialNum = unchecked((int)0xBFFF01A0),
        UsbSerialNumber = UsbSerialNum,
        UsbInterfaceNumber = 0x3FFF01A1,
        UsbProtocol = 0x3FFF01A7,
        UsbMaximumInterruptSize = 0x3FFF01AF,
        TcpipTlsServerCertificateIssuerName = unchecked((int)0xBFFF0270),
        TcpipTlsServerCertificateSubjectName = unchecked((int)0xBFFF0271),
        TcpipTlsServerCertificateExpirationDate = unchecked((int)0xBFFF0272),
        TcpipTlsServerCertificateIsPerpetual = 0x3FFF0273,
        TcpipTlsCipherSuite = unchecked((int)0xBFFF0275),
    }

    public enum HardwareInterfaceType
    {
        Custom = 0,
        Gpib = 1,
        Vxi = 2,
        Serial = 4,
        Tcp = 6,
        Tcpip = Tcp,
        Usb = 7,
    }

    public enum EventType : uint
    {
        ServiceRequest = 0x3FFF200B,
        Clear = 0x3FFF200D,
        GpibControllerInCharge = 0x3FFF2012,
        GpibTalk = 0x3FFF2013,
        GpibListen = 0x3FFF2014,
        VxiVmeSysFail = 0x3FFF201D,
        VxiVmeSysReset = 0x3FFF201E,
        VxiSignalProcessor = 0x3FFF2020,
        TcpipConnect = 0x3FFF2036,
        UsbInterrupt = 0x3FFF2037,
        AllEnabled = 0x3FFF7FFF,
    }

    public enum EventQueueStatus
    {
        Empty = 0,
        NotEmpty = 0x3FFF0080,
    }

    [Flags]
    public enum AccessModes
    {
        None = 0,
        ExclusiveLock = 1,
        SharedLock = 2,
    }

    public enum ResourceOpenStatus
    {
        /// <summary>
        /// Only Success here; the Ivi.Visa enum also has values for opens that succeed with a
        /// warning.
        /// </summary>
        Success = 0,
    }

    public enum ResourceLockState
    {
        NoLock = 0,
        ExclusiveLock = 1,
        SharedLock = 2,
    }

    public enum IOProtocol
    {
        Normal = 1,
    }

    [Flags]
    public enum StatusByteFlags
    {
        MessageAvailable = 0x10,
        RequestingService = 0x40,
    }

    public enum LineState
    {
        Unknown = -1,
        Unasserted = 0,
        Asserted = 1,
    }

    /// <summary>viGpibControlREN modes.</summary>
    public enum RemoteLocalMode
    {
        Local = 0,
        Remote = 1,
        LocalWithoutLockout = 2,
        RemoteWithLocalLockout = 5,
    }

    /// <summary>viGpibControlREN modes that address one instrument.</summary>
    public enum GpibInstrumentRemoteLocalMode
    {
        AssertRenAndAddress = 3,
        LocalLockout = 4,
        GoToLocal = 6,
    }

    [Flags]
    public enum SerialFlowControlModes
    {
        None = 0,
        XOnXOff = 1,
        RtsCts = 2,
        DtrDsr = 4,
    }

    public enum SerialParity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4,
    }

    public enum SerialTerminationMethod
    {
        None = 0,
        LastBit = 1,
        TerminationCharacter = 2,
        Break = 3,
    }

    public enum SerialStopBitsMode
    {
        One = 10,
        OneAndOneHalf = 15,
        Two = 20,
    }

    /// <summary>viSetBuf and viFlush masks.</summary>
    [Flags]
    public enum IOBuffers
    {
        Read = 1,
        Write = 2,
        ReadDiscard = 4,
        WriteDiscard = 8,
        In = 16,
        Out = 32,
    }

    public enum ReadStatus
    {
        Unknown = 0,
        EndReceived = 1,
        TerminationCharacterEncountered = 2,
        MaximumCountReached = 3,
    }
}
