/*
 * Wraps a message-based VISA session on an RSIB resource. Each constructor opens the session
 * through the base class and then checks the resource against HardwareInterfaceType.Custom.
 * Properties read the TCP/IP address and host name, while vendor attributes set as booleans switch
 * the remote and local state. No value is cached, so each property read or call is a fresh native
 * attribute access or control call.
 */
namespace VelreFen.Visa
{
    using System;
    using Ivi.Visa;
    using VelreFen.Visa.Internal;

    public sealed class RsibSession : MessageBasedSession
    {
        public override string ToString()
        {
            return Handle > 0 ?
                string.Format("VISA RSIB session \"{0}\", vi={1}", ResourceName, Handle) :
                "VISA RSIB session (Inactive)";
        }

        private enum RsAttributeRsib
        {
            /// <summary>
            /// ADWIN_CMD_RSIB_SET_REMOTE
            /// </summary>
            RsAttrRsibSetRemote = 0x3FFC0001,

            /// <summary>
            /// ADWIN_CMD_RSIB_SET_LOCAL
            /// </summary>
            RsAttrRsibSetLocal = 0x3FFC0002,

            /// <summary>
            /// Value type is string "RSIB implementation version" -> see ImplementationVersion
            /// </summary>
            RsAttrRsibVersion = 0x3FFC0003,
        }

        /// <summary>
        /// Only this constructor lets the caller turn on the type check; the other two always pass
        /// false.
        /// </summary>
        public RsibSession(string resourceName, AccessModes mode, int timeoutMilliseconds, bool checkResourceType)
            : base(resourceName, mode, timeoutMilliseconds)
        {
            CheckResourceType(resourceName, checkResourceType, HardwareInterfaceType.Custom);
        }

        public RsibSession(string resourceName, AccessModes mode, int timeoutMilliseconds)
            : base(resourceName, mode, timeoutMilliseconds)
        {
            CheckResourceType(resourceName, false, HardwareInterfaceType.Custom);
        }

        public RsibSession(string resourceName)
            : base(resourceName)
        {
            CheckResourceType(resourceName, false, HardwareInterfaceType.Custom);
        }

        public string Address
        {
            get { return this.GetAttributeString(NativeVisaAttribute.TcpipAddress); }
        }

        public string HostName
        {
            get { return this.GetAttributeString(NativeVisaAttribute.TcpipHostname); }
        }

        public void SetRemoteState(bool remoteState)
        {
            // Setting this boolean attribute on the open session switches the remote state as
            // requested.
            this.SetAttributeBoolean((NativeVisaAttribute)RsAttributeRsib.RsAttrRsibSetRemote, remoteState);
        }

        public void SetTemporaryLocal()
        {
            // This always writes true, because the attribute acts as a one-shot local command.
            this.SetAttributeBoolean((NativeVisaAttribute)RsAttributeRsib.RsAttrRsibSetLocal, true);
        }

        public Version RsibImplVersion
        {
            get
            {
                int visaVersion = this.GetAttributeInt32((NativeVisaAttribute)RsAttributeRsib.RsAttrRsibVersion);

                // Worked example for a raw value of 0x00300502: major is (0x00300000 >> 20) = 3,
                // minor is (0x00000500 >> 8) = 5 and patch is 0x02, giving 3.5.2.
                int v_major = (visaVersion & 0x0FF00000) >> 20;
                int v_minor = (visaVersion & 0xFFF00) >> 8;
                int v_cviVisaPatchLevel = visaVersion & 0xFF;

                return new Version(v_major, v_minor, v_cviVisaPatchLevel);
            }
        }

        public void SendRemoteLocalCommand(RemoteLocalMode mode)
        {
            // The mode is cast to Int16 and sent as a remote-enable control on this session's
            // handle.
            int retVal = Internal.NativeMethods.viGpibControlREN(Handle, (Int16)mode);
            NativeErrorHandler.CheckAndThrow(retVal);
        }
    }
}
