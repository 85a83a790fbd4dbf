/*
 * Wraps a message-based VISA session on a TCP/IP resource that has been checked against
 * HardwareInterfaceType.Tcp. Its properties read and write session attributes, and none of the
 * values are cached, so each access is a native call. These cover the address and port, HiSLIP
 * settings, buffer sizing and, in the last region, TLS/SASL details such as the server certificate
 * and its expiration time.
 */
namespace VelreFen.Visa
{
    using System;
    using System.Globalization;
    using Ivi.Visa;
    using VelreFen.Visa.Internal;
    

    public sealed class TcpipSession : MessageBasedSession, ITcpipSession2
    {
        public override string ToString()
        {
            if (Handle > 0)
            {
                // IsHiSLIP queries the session attribute on each call, so on an active session
                // ToString itself performs a native read.
                return IsHiSLIP ?
                    string.Format("VISA HiSLIP session \"{0}\", vi={1}", ResourceName, Handle) :
                    string.Format("VISA TCPIP session \"{0}\", vi={1}", ResourceName, Handle);
            }
            else
            {
                return "VISA TCPIP session (Inactive)";
            }
        }

        public TcpipSession(string resourceName, AccessModes mode, int timeoutMilliseconds, bool checkResourceType)
            : base(resourceName, mode, timeoutMilliseconds)
        {
            CheckResourceType(resourceName, checkResourceType, HardwareInterfaceType.Tcp); // RAW+HiSLIP
        }

        public TcpipSession(string resourceName, AccessModes mode, int timeoutMilliseconds)
            : base(resourceName, mode, timeoutMilliseconds)
        {
            CheckResourceType(resourceName, false, HardwareInterfaceType.Tcp); // RAW+HiSLIP
        }

        /// <summary>
        /// This overload fixes the timeout at 3000 ms and uses AccessModes.None.
        /// </summary>
        public TcpipSession(string resourceName)
            : base(resourceName, AccessModes.None, 3 * 1000)
        {
            CheckResourceType(resourceName, false, HardwareInterfaceType.Tcp); // RAW+HiSLIP
        }

        public string Address
        {
            get { return this.GetAttributeString(NativeVisaAttribute.TcpipAddress); }
        }

        public string DeviceName
        {
            // unchecked is needed because 0xBFFF0199 lies outside the signed 32-bit range used for
            // the cast.
            get { return this.GetAttributeString(unchecked((NativeVisaAttribute)0xBFFF0199)); } // VI_ATTR_TCPIP_DEVICE_NAME
        }

        public string HostName
        {
            get { return this.GetAttributeString(NativeVisaAttribute.TcpipHostname); }
        }

        public Int16 Port
        {
            get { return this.GetAttributeInt16(NativeVisaAttribute.TcpipPort); }
        }

        public bool IsHiSLIP
        {
            // The result is read fresh each time and depends on the resource that was opened.
            get { return this.GetAttributeBoolean((NativeVisaAttribute)0x3FFF0303); } // VI_ATTR_TCPIP_IS_HISLIP
        }

        public bool HiSLIPOverlapEnabled
        {
            get { return this.GetAttributeBoolean((NativeVisaAttribute)0x3FFF0300); } // VI_ATTR_TCPIP_HISLIP_OVERLAP_EN
            set { this.SetAttributeBoolean((NativeVisaAttribute)0x3FFF0300, value); } // VI_ATTR_TCPIP_HISLIP_OVERLAP_EN
        }

        public Version HiSLIPProtocolVersion
        {
            get
            {
                int visaVersion = this.GetAttributeInt32((NativeVisaAttribute)0x3FFF0301); // VI_ATTR_TCPIP_HISLIP_VERSION

                // Worked example for a raw value of 0x00200100: major is (0x00200000 >> 20) = 2,
                // minor is (0x0100 >> 8) = 1 and patch is 0, giving 2.1.0.
                int v_major = (visaVersion & 0x0FFF0000) >> 20;
                int v_minor = (visaVersion & 0xFFF0) >> 8;
                int v_cviVisaPatchLevel = visaVersion & 0xFF;

                return new Version(v_major, v_minor, v_cviVisaPatchLevel);
            }
        }
		
        public Int32 HiSLIPMaximumMessageKBytes
        {
            get { return this.GetAttributeInt32((NativeVisaAttribute)0x3FFF0302); } // VI_ATTR_TCPIP_HISLIP_MAX_MESSAGE_KB
            // The setter writes straight through to the session attribute.
            set { this.SetAttributeInt32((NativeVisaAttribute)0x3FFF0302, value); } // VI_ATTR_TCPIP_HISLIP_MAX_MESSAGE_KB
        }

        /// <summary>
        /// It is not recommended to use the function "viSetBuf()"" together with the function "viRead()"" because VISA will read on packets
        /// which may cause problems in situations where data to be read is longer than the configured buffer size.
        /// It is recommended to use the function "viSetBuf()"" together with the function "viBufRead()" in order to avoid these problems.
        /// </summary>
        /// <param name="buffers"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public bool SetBufferSize(IOBuffers buffers, Int32 size)
        {
            // Negative sizes are rejected before the call, because size goes to viSetBuf as a
            // signed Int32 while the native parameter is unsigned.
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException("size");
            }

            int retVal = Internal.NativeMethods.viSetBuf(Handle, (Int16)buffers, size);
            NativeErrorHandler.CheckAndThrow(retVal);

            // Returns true only when the status is exactly zero. Any other status that
            // CheckAndThrow lets through yields false.
            return retVal == 0;
        }

        public void SendRemoteLocalCommand(RemoteLocalMode mode)
        {
            int retVal = Internal.NativeMethods.viGpibControlREN(Handle, (Int16)mode);
            NativeErrorHandler.CheckAndThrow(retVal);
        }

        #region TLS/SASL support (HiSLIP only)

        public bool EncryptionEnabled
        {
            get { return GetAttributeBoolean((NativeVisaAttribute)0x3FFF0304); }
            // The setter writes the boolean straight through to the session attribute; how the
            // native side reacts to that write is left to it.
            set { SetAttributeBoolean((NativeVisaAttribute)0x3FFF0304, value); }
        }

        public string SaslMechanism
        {
            get { return GetAttributeString(unchecked((NativeVisaAttribute)0xBFFF0274)); }
        }

        public string ServerCertificate
        {
            get
            {
                // The certificate length is read first so that the string read can use a buffer
                // sized to fit the certificate.
                int size = GetAttributeInt32(0x3FFF0277);
                return GetAttributeStringWithSize(unchecked((int)0xBFFF0276), size);
            }
        }

        public DateTime ServerCertificateExpirationDate
        {
            get
            {
                var dateString = GetAttributeString(NativeVisaAttribute.TcpipTlsServerCertificateExpirationDate); // NOTE: In UTC!
                
                // Convert date according to ISO 8601 (example: "20230630135540Z")
                string[] dateFormats = {"yyyyMMddHHmmssZ", "yyMMddHHmmssZ"};

                // The four-digit-year format is tried before the two-digit one, and the trailing Z
                // is matched as a literal character. The style flags treat the text as UTC and
                // return a DateTime of kind Utc. Text that fits neither format makes ParseExact
                // throw a FormatException.
                var dateTime = DateTime.ParseExact(dateString, dateFormats,
                                                   CultureInfo.InvariantCulture,
                                                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                return dateTime;
            }
        }

        public bool ServerCertificateIsPerpetual
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.TcpipTlsServerCertificateIsPerpetual); }
        }

        public string ServerCertificateIssuerName
        {
            get { return GetAttributeString(NativeVisaAttribute.TcpipTlsServerCertificateIssuerName); }
        }

        public string ServerCertificateSubjectName
        {
            get { return GetAttributeString(NativeVisaAttribute.TcpipTlsServerCertificateSubjectName); }
        }

        public string TlsCipherSuite
        {
            get { return GetAttributeString(NativeVisaAttribute.TcpipTlsCipherSuite); }
        }

        #endregion

    }
}
