/*
 * Turns native VISA status codes into names and exceptions. Nonnegative codes are success or
 * warnings: CheckAndThrow returns on them, and GetMacroNameFromStatusCode names the known ones
 * from its own switch, while negative codes are named by NativeErrorCode. Every CheckAndThrow
 * overload funnels into the four-argument one, which builds the message and picks the exception
 * type.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Ivi.Visa;

namespace VelreFen.Visa.Internal
{
    internal static class NativeErrorHandler
    {
        #region Internal Methods

        internal static string GetMacroNameFromStatusCode(int status)
        {
            // Any negative status goes to the error table, so the switch below only sees zero and
            // positive codes.
            if (status < 0) return NativeErrorCode.GetMacroNameFromStatusCode(status);
            switch (status)
            {
                case 0:
                    return "SUCCESS";
                case 0x3FFF0002:
                    return "SUCCESS_EVENT_EN";
                case 0x3FFF0003:
                    return "SUCCESS_EVENT_DIS";
                case 0x3FFF0004:
                    return "SUCCESS_QUEUE_EMPTY";
                case 0x3FFF0005:
                    return "SUCCESS_TERM_CHAR";
                case 0x3FFF0006:
                    return "SUCCESS_MAX_CNT";
                case 0x3FFF007D:
                    return "SUCCESS_DEV_NPRESENT";
                case 0x3FFF007E:
                    return "SUCCESS_TRIG_MAPPED";
                case 0x3FFF0080:
                    return "SUCCESS_QUEUE_NEMPTY";
                case 0x3FFF0098:
                    return "SUCCESS_NCHAIN";
                case 0x3FFF0099:
                    return "SUCCESS_NESTED_SHARED";
                case 0x3FFF009A:
                    return "SUCCESS_NESTED_EXCLUSIVE";
                case 0x3FFF009B:
                    return "SUCCESS_SYNC";
                case 0x3FFF000C:
                    return "WARN_QUEUE_OVERFLOW";
                case 0x3FFF0077:
                    return "WARN_CONFIG_NLOADED";
                case 0x3FFF0082:
                    return "WARN_NULL_OBJECT";
                case 0x3FFF0084:
                    return "WARN_NSUP_ATTR_STATE";
                case 0x3FFF0085:
                    return "WARN_UNKNOWN_STATUS";
                case 0x3FFF0088:
                    return "WARN_NSUP_BUF";
                case 0x3FFF00A9:
                    return "WARN_EXT_FUNC_NIMPL";
            }

            // Unlisted positive codes come back as decimal text, e.g. 5 returns "5".
            return status.ToString();
        }

        #endregion Internal Methods

        #region Public Methods

        public static void CheckAndThrow(int result)
        {
            // A null session and empty context give a message with only the code line.
            CheckAndThrow(result, (IVisaSession)null, "");
        }

        public static void CheckAndThrow(int result, string context)
        {
            CheckAndThrow(result, (IVisaSession)null, context);
        }

        public static void CheckAndThrow(int result, IVisaSession session)
        {
            CheckAndThrow(result, session, "");
        }

        public static void CheckAndThrow(int result, IVisaSession session, string context)
        {
            // Zero and positive results, including warnings such as WARN_NULL_OBJECT, never throw.
            if (result >= 0) return;

            string contextPrefix = "";
            if (!string.IsNullOrEmpty(context))
            {
                // The leading newline puts the caller's context on its own line after any fixed
                // message text.
                contextPrefix = $"\n{context}";
            }

            string errorCodeInfo =
                $"Native VISA error code: {GetMacroNameFromStatusCode(result)} ({result})";
            // For ERROR_TMO with context "Read" the text ends "\nRead\nNative VISA error code:
            // ERROR_TMO (-1073807339)".
            string contextAndCode = $"{contextPrefix}\n{errorCodeInfo}";

            switch (result)
            {
                case unchecked((int)0xBFFF0011): // VI_ERROR_RSRC_NFOUND
                    throw new NativeVisaException(result, $"Invalid Resource or the instrument is not available.{contextAndCode}");
                case unchecked((int)0xBFFF0015): // VI_ERROR_TMO
                    // The timeout message reads the session's current TimeoutMilliseconds only
                    // when a session was given.
                    string message = session != null
                        ? $"Timeout occurred, timeout attribute is set to {session.TimeoutMilliseconds} milliseconds."
                        : "Timeout occurred.";
                    // Timeouts throw IOTimeoutException with an empty byte array, unlike the other
                    // cases, which throw NativeVisaException.
                    throw new IOTimeoutException(-1, new byte[0], $"{message}{contextAndCode}");
                case unchecked((int)0xBFFF0012): // VI_ERROR_INV_RSRC_NAME
                    throw new NativeVisaException(result, $"Invalid Resource name.{contextAndCode}");
                default:
                    // Other errors carry no fixed text, so the message starts with a newline.
                    throw new NativeVisaException(result, contextAndCode);
            }
        }

        #endregion Public Methods
    }
}
