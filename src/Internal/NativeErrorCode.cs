using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
// ReSharper disable UnusedMember.Global

namespace VelreFen.Visa.Internal
{
    // ReSharper disable once InconsistentNaming
    // ReSharper disable once EnumUnderlyingTypeIsInt
    internal enum ViEventType : int
    {
        None = 0,
        /// <summary>
        /// unchecked keeps the 32-bit pattern, so codes beginning 0xBFFF become negative ints while
        /// the 0x3FFF ones stay positive.
        /// </summary>
        ViEventIoCompletion = unchecked((int)0x3FFF2009),
        ViEventTrigger = unchecked((int)0xBFFF200A),
        ViEventServiceRequest = unchecked((int)0x3FFF200B),
        ViEventClear = unchecked((int)0x3FFF200D),
        ViEventException = unchecked((int)0xBFFF200E),
        ViEventGpibCic = unchecked((int)0x3FFF2012),
        ViEventGpibTalk = unchecked((int)0x3FFF2013),
        ViEventGpibListen = unchecked((int)0x3FFF2014),
        ViEventVxiVmeSysFail = unchecked((int)0x3FFF201D),
        ViEventVxiVmeSysReset = unchecked((int)0x3FFF201E),
        ViEventVxiSigP = unchecked((int)0x3FFF2020),
        ViEventVxiVmeIntr = unchecked((int)0xBFFF2021),
        ViEventTcpipConnect = unchecked((int)0x3FFF2036),
        ViEventUsbIntr = unchecked((int)0x3FFF2037),

        ViAllEnabledEvents = unchecked((int)0x3FFF7FFF)
    }

    // ReSharper disable once InconsistentNaming
    // ReSharper disable once EnumUnderlyingTypeIsInt
    internal enum ViEventMech : int
    {
        /// <summary>
        /// Each mechanism is a single bit so they can be OR-ed together. VI_ALL_MECH covers all low
        /// 16 bits.
        /// </summary>
        VI_QUEUE = 1,
        VI_HNDLR = 2,
        VI_SUSPEND_HNDLR = 4,
        VI_ALL_MECH = 0xFFFF
    }
}
