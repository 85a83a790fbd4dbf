using System;
using System.Globalization;
using Ivi.Visa;
using VelreFen.Visa.Internal;

namespace VelreFen.Visa
{
    /// <summary>
    /// Provides a proprietary implementation of the <see cref="ITcpipSocketSession2" /> interface
    /// that implements functionality for working with a TCPIP SOCKET INSTR resource.
    /// </summary>
    /// <remarks>
    /// In addition to the functions and attributes specified in the IVI Foundation VISA 5.4 specification, this
    /// implementation:
    /// Provides a subset of the properties in the base <see cref="Session" /> class
    /// Adds an implementation for the required TCPIP attributes.
    /// </remarks>
    public sealed class TcpipSocket : MessageBasedSession, ITcpipSocketSession2
    {
        #region Private Fields

        private const int ServerCertificateLengthAttribute = 1073676919;
        private const int ServerCertificateAttribute = -1073806730;

        #endregion		

        /// <summary>
        /// Returns a <see cref="String"/> that represents the current <see cref="Object"/>.
        /// </summary>
        /// <returns>A string that represents the attribute, function, or event class.</returns>
        public override string ToString()
        {
            // A handle of zero or less marks a session that is not open. Only a positive handle is
            // shown together with its resource name.
            return Handle > 0
                       ? string.Format("VISA Socket session \"{0}\", vi={1}", ResourceName, Handle)
                       : "VISA Socket session (Inactive)";
        }

        /// <summary>
        /// Initializes a new instance of <see cref="TcpipSocket"/> using the specified resource identifier string, access mode, timeout, and whether to check the resource type.
        /// </summary>
        /// <param name="resourceName">The unique resource identifier.</param>
        /// <param name="mode">The <see cref="AccessModes"/> used to show whether to acquire locks associated with this session.</param>
        /// <param name="timeoutMilliseconds">The I/O timeout value specified in milliseconds.</param>
        /// <param name="checkResourceType">Set to true to check the type of the specified VISA resource when the session is created.</param>
        /// <exception cref="ArgumentNullException"><paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).</exception>
        public TcpipSocket(string resourceName, AccessModes mode, int timeoutMilliseconds, bool checkResourceType)
            : base(resourceName, mode, timeoutMilliseconds)
        {
            // checkResourceType is passed through unchanged. The shorter constructors always pass
            // false.
            CheckResourceType(resourceName, checkResourceType, HardwareInterfaceType.Tcpip);
        }

        /// <summary>
        /// Initializes a new instance of <see cref="TcpipSocket"/> using the specified resource identifier string, access mode, and timeout.
        /// </summary>
        /// <param name="resourceName">The unique resource identifier.</param>
        /// <param name="mode">The <see cref="AccessModes"/> used to show whether to acquire locks associated with this session.</param>
        /// <param name="timeoutMilliseconds">The I/O timeout value specified in milliseconds.</param>
        /// <exception cref="ArgumentNullException"><paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).</exception>
        public TcpipSocket(string resourceName, AccessModes mode, int timeoutMilliseconds)
            : base(resourceName, mode, timeoutMilliseconds)
        {
            CheckResourceType(resourceName, false, HardwareInterfaceType.Tcpip);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpipSocket"/> using the specified resource identifier string.
        /// </summary>
        /// <param name="resourceName">The unique resource identifier.</param>
        /// <exception cref="ArgumentNullException"><paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).</exception>
        public TcpipSocket(string resourceName)
            : base(resourceName, AccessModes.None, 3000)
        {
            // The base call uses AccessModes.None and a 3000 ms I/O timeout, and the type check
            // always gets false.
            CheckResourceType(resourceName, false, HardwareInterfaceType.Tcpip);
        }

        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// </summary>
        public string Address
        {
            get {  return GetAttributeString(NativeVisaAttribute.TcpipAddress); }
        }

        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// </summary>
        public string HostName
        {
            get { return GetAttributeString(NativeVisaAttribute.TcpipHostname); }
        }

        /// <summary>
        /// Gets and sets whether the TCP socket of the session enables or
        /// disables the use of keep-alive messages. This allows the detection
        /// of two connections being cut off abnormally.
        /// </summary>
        public bool KeepAlive
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.TcpipKeepAlive); }
            // Keep-alive probes let a dead peer be noticed on an otherwise idle connection. The
            // value is written straight to the session attribute.
            set { SetAttributeBoolean(NativeVisaAttribute.TcpipKeepAlive, value); }
        }

        /// <summary>
        /// Gets and sets the nagle algorithm or no delay
        /// </summary>
        public bool NoDelay
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.TcpipNodelay); }
            // Setting true turns on TCP no-delay, which disables Nagle's algorithm so small writes
            // go out at once instead of being coalesced.
            set { SetAttributeBoolean(NativeVisaAttribute.TcpipNodelay, value); }
        }

        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// </summary>
        public Int16 Port
        {
            get { return GetAttributeInt16(NativeVisaAttribute.TcpipPort); }
        }

        /// <summary>
        /// Flush the specified buffers. The buffers being flushed.
        /// </summary>
        /// <param name="buffers">The buffer to be flushed.</param>
        /// <param name="discard">Indicates whether to discard or flush the contents of the specified buffers.</param>
        public void Flush(IOBuffers buffers, bool discard)
        {
            if (!discard)
            {
                // Only discarding is supported. With discard false this always throws, before
                // anything reaches the driver.
                throw new NotSupportedException(Properties.Resources.CannotPerformIO);
            }

            // The IOBuffers value is passed to viFlush as a 16-bit mask.
            Int32 retValue = NativeMethods.viFlush(Handle, (short)buffers);
            NativeErrorHandler.CheckAndThrow(retValue);
        }

        /// <summary>
        /// Sets the size of the formatted I/O receive buffer.
        /// </summary>
        /// <param name="buffers">The buffer to configure.  Currently only supports <see cref="IOBuffers.Read"/>.</param>
        /// <param name="size">Size of the buffer in bytes.</param>
        /// <returns>True if successful, false otherwise</returns>
        /// <exception cref="ArgumentOutOfRangeException">If <paramref name="size"/> is negative.</exception>
        public bool SetBufferSize(IOBuffers buffers, int size)
        {
            if (size < 0)
            {
                // A negative size is rejected here, so it never reaches viSetBuf.
                throw new ArgumentOutOfRangeException("size");
            }

            Int32 retValue = NativeMethods.viSetBuf(Handle, (short)buffers, size);
            NativeErrorHandler.CheckAndThrow(retValue);
            // Zero returns true. A nonzero status that CheckAndThrow lets through returns false
            // instead of throwing.
            return retValue == 0;
        }

        /// <summary>
        /// Gets (retrieve) the attribute value. Attribute that returns
        /// the X.509 certificate as PEM (Privacy Enhanced Mail) string that the server passed to the
        /// client when the connection was opened. This attribute returns an empty string
        /// if TLS encryption is not enabled.
        /// </summary>
        public string ServerCertificate
        {
            get
            {
                var certificateLength = GetAttributeInt32(ServerCertificateLengthAttribute);
                // The length attribute is read first so the string read is sized to the whole PEM
                // certificate rather than to a fixed buffer. Both attributes are addressed by raw
                // integer IDs, not NativeVisaAttribute members.
                return GetAttributeStringWithSize(ServerCertificateAttribute, certificateLength);
            }
        }
        
        /// <summary>
        /// Gets (retrieve) the attribute value. Attribute that returns the
        /// expiration date of the certificate from the server as a UTC-based time stamp.
        /// </summary>
        public DateTime ServerCertificateExpirationDate
        {
            get
            {
                string certificateExpirationDate = GetAttributeString(NativeVisaAttribute.TcpipTlsServerCertificateExpirationDate);
                string[] formatStrings = {"yyyyMMddHHmmssZ", "yyMMddHHmmssZ"};
                // The 15-character form (14 digits and Z) matches the first format and the
                // 13-character form the second; Z is matched literally. AssumeUniversal with
                // AdjustToUniversal returns a Utc-kind value without shifting the clock time. A
                // string that matches neither format, including an empty one, throws
                // FormatException.
                return DateTime.ParseExact(certificateExpirationDate, formatStrings, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
        }
        
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns whether the certificate from the server has an expiration date. 
        /// </summary>
        public bool ServerCertificateIsPerpetual
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.TcpipTlsServerCertificateIsPerpetual); }
        }
        
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the issuer name of the certificate from the server.
        /// This attribute returns an empty string if TLS encryption is not enabled.
        /// </summary>
        public string ServerCertificateIssuerName
        {
            get { return GetAttributeString(NativeVisaAttribute.TcpipTlsServerCertificateIssuerName); }
        }
        
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the subject name of the certificate from the server.
        /// This attribute returns an empty string if TLS encryption is not enabled.
        /// </summary>
        public string ServerCertificateSubjectName
        {
            get { return GetAttributeString(NativeVisaAttribute.TcpipTlsServerCertificateSubjectName); }
        }
        
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the negotiated TLS
        /// (Transport Layer Security) cipher suite that is used for TLS
        /// encryption. This attribute returns an empty string if TLS encryption is not enabled.
        /// </summary>
        public string TlsCipherSuite
        {
            get { return GetAttributeString(NativeVisaAttribute.TcpipTlsCipherSuite); }
        }
    }
}
