/*
 * Holds the numeric tables used with the native VISA library: event type codes, event-handling
 * mechanisms, lock types, and the names of negative completion codes. NativeErrorCode turns a
 * negative status into a name by casting it to uint and looking it up in a private enum, and
 * NativeErrorHandler calls it for every status below zero. Hex literals above int.MaxValue are
 * written with unchecked int casts, so those members are negative ints while the 0x3FFF ones stay
 * positive.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
// ReSharper disable UnusedMember.Global

namespace VelreFen.Visa.Internal
{
    // ReSharper disable once InconsistentNaming
    // ReSharper disable once EnumUnderlyingTypeIsInt
    internal enum ViEventType : int
    {
        /// <summary>
        /// None is zero, so a default ViEventType holds it.
        /// </summary>
        None = 0,
        ViEventIoCompletion = unchecked((int)0x3FFF2009),
        /// <summary>
        /// 0xBFFF200A has the top bit set, so without unchecked the constant cast would not
        /// compile; as an int it is negative.
        /// </summary>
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

        /// <summary>
        /// ViAllEnabledEvents differs from each single event above, so it can be told apart from
        /// any of them.
        /// </summary>
        ViAllEnabledEvents = unchecked((int)0x3FFF7FFF)
    }

    // ReSharper disable once InconsistentNaming
    // ReSharper disable once EnumUnderlyingTypeIsInt
    internal enum ViEventMech : int
    {
        /// <summary>
        /// The mechanisms are the distinct bits 1, 2 and 4, so they can be combined; VI_ALL_MECH
        /// sets all low 16 bits and so covers each of them.
        /// </summary>
        VI_QUEUE = 1,
        VI_HNDLR = 2,
        VI_SUSPEND_HNDLR = 4,
        VI_ALL_MECH = 0xFFFF
    }

    /// <summary>
    /// Names the negative (error) VISA completion codes; NativeErrorHandler names the others.
    /// </summary>
    internal static class NativeErrorCode
    {
        /// <summary>
        /// Casts to uint because Enum.IsDefined throws when the value's type differs from the
        /// enum's underlying type; e.g. 0xBFFF0015 passed as a negative int becomes the uint
        /// 0xBFFF0015 and returns "ERROR_TMO", while -1 becomes 0xFFFFFFFF, is not defined and
        /// returns "-1".
        /// </summary>
        internal static string GetMacroNameFromStatusCode(int status)
        {
            // Like its twin, an unknown code comes back as its decimal text.
            return Enum.IsDefined(typeof(ErrorCode), unchecked((uint)status))
                ? ((ErrorCode)unchecked((uint)status)).ToString()
                : status.ToString();
        }

        // ReSharper disable InconsistentNaming
        private enum ErrorCode : uint
        {
            /// <summary>
            /// The underlying type is uint, so these literals, all above int.MaxValue, need no
            /// casts; the names carry no VI_ prefix.
            /// </summary>
            ERROR_SYSTEM_ERROR = 0xBFFF0000,
            ERROR_INV_OBJECT = 0xBFFF000E,
            ERROR_RSRC_LOCKED = 0xBFFF000F,
            ERROR_INV_EXPR = 0xBFFF0010,
            ERROR_RSRC_NFOUND = 0xBFFF0011,
            ERROR_INV_RSRC_NAME = 0xBFFF0012,
            ERROR_INV_ACC_MODE = 0xBFFF0013,
            ERROR_TMO = 0xBFFF0015,
            ERROR_CLOSING_FAILED = 0xBFFF0016,
            ERROR_INV_DEGREE = 0xBFFF001B,
            ERROR_INV_JOB_ID = 0xBFFF001C,
            ERROR_NSUP_ATTR = 0xBFFF001D,
            ERROR_NSUP_ATTR_STATE = 0xBFFF001E,
            ERROR_ATTR_READONLY = 0xBFFF001F,
            ERROR_INV_LOCK_TYPE = 0xBFFF0020,
            ERROR_INV_ACCESS_KEY = 0xBFFF0021,
            ERROR_INV_EVENT = 0xBFFF0026,
            ERROR_INV_MECH = 0xBFFF0027,
            ERROR_HNDLR_NINSTALLED = 0xBFFF0028,
            ERROR_INV_HNDLR_REF = 0xBFFF0029,
            ERROR_INV_CONTEXT = 0xBFFF002A,
            ERROR_QUEUE_OVERFLOW = 0xBFFF002D,
            ERROR_NENABLED = 0xBFFF002F,
            ERROR_ABORT = 0xBFFF0030,
            ERROR_RAW_WR_PROT_VIOL = 0xBFFF0034,
            ERROR_RAW_RD_PROT_VIOL = 0xBFFF0035,
            ERROR_OUTP_PROT_VIOL = 0xBFFF0036,
            ERROR_INP_PROT_VIOL = 0xBFFF0037,
            ERROR_BERR = 0xBFFF0038,
            ERROR_IN_PROGRESS = 0xBFFF0039,
            ERROR_INV_SETUP = 0xBFFF003A,
            ERROR_QUEUE_ERROR = 0xBFFF003B,
            ERROR_ALLOC = 0xBFFF003C,
            ERROR_INV_MASK = 0xBFFF003D,
            ERROR_IO = 0xBFFF003E,
            ERROR_INV_FMT = 0xBFFF003F,
            ERROR_NSUP_FMT = 0xBFFF0041,
            ERROR_LINE_IN_USE = 0xBFFF0042,
            ERROR_NSUP_MODE = 0xBFFF0046,
            ERROR_SRQ_NOCCURRED = 0xBFFF004A,
            ERROR_INV_SPACE = 0xBFFF004E,
            ERROR_INV_OFFSET = 0xBFFF0051,
            ERROR_INV_WIDTH = 0xBFFF0052,
            ERROR_NSUP_OFFSET = 0xBFFF0054,
            ERROR_NSUP_VAR_WIDTH = 0xBFFF0055,
            ERROR_WINDOW_NMAPPED = 0xBFFF0057,
            ERROR_RESP_PENDING = 0xBFFF0059,
            ERROR_NLISTENERS = 0xBFFF005F,
            ERROR_NCIC = 0xBFFF0060,
            ERROR_NSYS_CNTLR = 0xBFFF0061,
            ERROR_NSUP_OPER = 0xBFFF0067,
            ERROR_INTR_PENDING = 0xBFFF0068,
            ERROR_ASRL_PARITY = 0xBFFF006A,
            ERROR_ASRL_FRAMING = 0xBFFF006B,
            ERROR_ASRL_OVERRUN = 0xBFFF006C,
            ERROR_TRIG_NMAPPED = 0xBFFF006E,
            ERROR_NSUP_ALIGN_OFFSET = 0xBFFF0070,
            ERROR_USER_BUF = 0xBFFF0071,
            ERROR_RSRC_BUSY = 0xBFFF0072,
            ERROR_NSUP_WIDTH = 0xBFFF0076,
            ERROR_INV_PARAMETER = 0xBFFF0078,
            ERROR_INV_PROT = 0xBFFF0079,
            ERROR_INV_SIZE = 0xBFFF007B,
            ERROR_WINDOW_MAPPED = 0xBFFF0080,
            ERROR_NIMPL_OPER = 0xBFFF0081,
            ERROR_INV_LENGTH = 0xBFFF0083,
            ERROR_INV_MODE = 0xBFFF0091,
            ERROR_SESN_NLOCKED = 0xBFFF009C,
            ERROR_MEM_NSHARED = 0xBFFF009D,
            ERROR_LIBRARY_NFOUND = 0xBFFF009E,
            ERROR_NSUP_INTR = 0xBFFF009F,
            ERROR_INV_LINE = 0xBFFF00A0,
            ERROR_FILE_ACCESS = 0xBFFF00A1,
            ERROR_FILE_IO = 0xBFFF00A2,
            ERROR_NSUP_LINE = 0xBFFF00A3,
            ERROR_NSUP_MECH = 0xBFFF00A4,
            ERROR_INTF_NUM_NCONFIG = 0xBFFF00A5,
            ERROR_CONN_LOST = 0xBFFF00A6,
            ERROR_MACHINE_NAVAIL = 0xBFFF00A7,
            /// <summary>
            /// Codes between these members, such as 0xBFFF0014, are absent and fall back to decimal
            /// text.
            /// </summary>
            ERROR_NPERMISSION = 0xBFFF00A8,
        }
    }

    /// <summary>
    /// Lock types of viLock.
    /// </summary>
    internal enum LockType
    {
        /// <summary>
        /// Explicit values keep Exclusive at 1 and Shared at 2 regardless of member order.
        /// </summary>
        Exclusive = 1,
        Shared = 2
    }
}
