using System;
using Ivi.Visa;
using VelreFen.Visa.Internal;

namespace VelreFen.Visa
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Represents the VISA Serial session to the Serial resource and defines the operations that you can perfom on it.
    /// </summary>
    public sealed class SerialSession : MessageBasedSession, ISerialSession
    {
        #region Methods
        /// <summary>
        /// Returns the session handle and some status info.
        /// </summary>
        /// <returns>The session handle.</returns>
        public override string ToString()
        {
            return Handle > 0 ? $"VISA Serial session \"{ResourceName}\", vi={Handle}" : "VISA Serial session (Inactive)";
        }
        /// <summary>
        /// Constructs a new instance of SerialSession.
        /// </summary>
        /// <param name="resourceName">Resource's address.</param>
        /// <param name="mode">The mode by which the resource is to be accessed.</param>
        /// <param name="timeoutMilliseconds">Specifies the maximum time allowed before the interconnection's relative timeout expires.</param>
        /// <param name="checkResourceType">Checks if the resource is a resource with the defined interface type.</param>
		public SerialSession(string resourceName, AccessModes mode, int timeoutMilliseconds, bool checkResourceType):
            base(resourceName, mode, timeoutMilliseconds)
        {
            // Only this constructor lets the caller turn on the resource-type check; the others
            // always pass false.
            this.CheckResourceType(resourceName, checkResourceType, HardwareInterfaceType.Serial);
        }
        /// <summary>
        /// Constructs a new instance of SerialSession.
        /// </summary>
        /// <param name="resourceName">Resource's address.</param>
        /// <param name="mode">The mode by which the resource is to be accessed.</param>
        /// <param name="timeoutMilliseconds">Specifies the maximum time allowed before the interconnection's relative timeout expires.</param>
		public SerialSession(string resourceName, AccessModes mode, int timeoutMilliseconds):
            base(resourceName, mode, timeoutMilliseconds)
        {
            this.CheckResourceType(resourceName, false, HardwareInterfaceType.Serial);
        }

        /// <summary>
        /// Constructs a new instance of SerialSession.
        /// </summary>
        /// <param name="resourceName">Resource's address.</param>
		public SerialSession(string resourceName):
            base(resourceName, AccessModes.None, 3000)
        {
            // Without a timeout argument the default is 3000 ms with no access mode.
            this.CheckResourceType(resourceName, false, HardwareInterfaceType.Serial);
        }
        #endregion Methods

        #region Properties
        //<summary>Used to specify the baud rate.</summary>
        //<value>The baud rate.</value>
        public int BaudRate
        {
            get { return
                    GetAttributeInt32(NativeVisaAttribute.Baud);
            }
            set
            {
                SetAttributeInt32(NativeVisaAttribute.Baud, value);
            }
        }
        //<summary>Used to query the number of bytes available.</summary>
        //<value>The number of bytes available.</value>
        public int BytesAvailable
        {
            get
            {
                return GetAttributeInt32(NativeVisaAttribute.AsrlAvailNum);
            }
            set
            {
                SetAttributeInt32(NativeVisaAttribute.AsrlAvailNum, value);
            }
        }

        //<summary>Used to query the state of CTS.</summary>
        //<value>The Clear To Send line state.</value>
        public LineState ClearToSendState => (LineState)this.GetAttributeInt16(NativeVisaAttribute.AsrlCtsState);

        //<summary>Used to specify the number of data bits.</summary>
        //<value>The number of data bits.</value>
        public short DataBits
        {
            get { return 
                    GetAttributeInt16(NativeVisaAttribute.Databits);
            }
            set
            {
                SetAttributeInt16(NativeVisaAttribute.Databits, value);
            }
        }

        //<summary>Used to query the carrier detect state.</summary>
        //<value>The carrier detect line state.</value>
        public LineState DataCarrierDetectState =>
                (LineState)GetAttributeInt16(NativeVisaAttribute.AsrlDcdState);

        //<summary>Used to query the state of the Data Set Ready line.</summary>
        //<value>The Data Set Ready line state.</value>
        public LineState DataSetReadyState =>(LineState)GetAttributeInt16(NativeVisaAttribute.AsrlDsrState);

        //<summary>Used to control the state of the Data Terminal Ready (DTR) line.</summary>
        /// <value>The state to set the line.</value>
        public LineState DataTerminalReadyState
        {
            get { return (LineState)GetAttributeInt16(NativeVisaAttribute.AsrlDtrState); }
            // Enum values are written as their short codes, so only values the native layer
            // accepts for this attribute will succeed.
            set { SetAttributeInt16(NativeVisaAttribute.AsrlDtrState, (short)value); }
        }

        //<summary>Used to specify the serial flow-control protocol.</summary>
        //<value>The flow-control protocol to use between the computer and the device.</value>
        public SerialFlowControlModes FlowControl
        {
            get
            {
                return
                    (SerialFlowControlModes)GetAttributeInt16(NativeVisaAttribute.AsrlFlowCntrl);
            }
            set
            {
                SetAttributeInt16(NativeVisaAttribute.AsrlFlowCntrl,(short) value);
            }
        }

        //<summary>Used to specify the parity for transmission and reception.</summary>
        //<value>The parity for transmission and reception.</value>      
        public SerialParity Parity
        {
            get {
                return
                    (SerialParity) GetAttributeInt16(NativeVisaAttribute.Parity);
            }
            set { 
                SetAttributeInt16(NativeVisaAttribute.Parity,(short)value);
            }
        }

        //<summary>Used to specify the method that the I/O library uses to terminate read operations.</summary>
        //<value>Method used to terminate read operations.</value>
        public SerialTerminationMethod ReadTermination
        {
            get { return (SerialTerminationMethod)GetAttributeInt16(NativeVisaAttribute.AsrlEndin); }
            set { SetAttributeInt16(NativeVisaAttribute.AsrlEndin, (short)value); }
        }
        
        //<summary>Used to specify the character to use to replace incoming characters that have errors.</summary>
        //<value>The character to use to replace incoming characters.</value>
        public byte ReplacementCharacter
        {
            // Character attributes are single bytes; the XON and XOFF properties follow the same
            // rule.
            get { return GetAttributeByte(NativeVisaAttribute.AsrlReplaceChar); }
            set { SetAttributeByte(NativeVisaAttribute.AsrlReplaceChar, value); }
        }

        //<summary>Used to control the state of the Request to Send (RTS) line.</summary>
        //<value>The state to set the line.</value>
        public LineState RequestToSendState
        {
            get { return (LineState)GetAttributeInt16(NativeVisaAttribute.AsrlRtsState); }
            set { SetAttributeInt16(NativeVisaAttribute.AsrlRtsState, (short)value); }
        }

        /// <summary>Used to query the state of the Ring Indicator line.</summary>
        public LineState RingIndicatorState
        {
            get { return (LineState)GetAttributeInt16(NativeVisaAttribute.AsrlRiState);}
            set { SetAttributeInt16(NativeVisaAttribute.AsrlRiState,(short) value); }
        }

        /// <summary>Used to specify the number of bits that signify the end of a frame.</summary>
        public SerialStopBitsMode StopBits
        {
            get
            {
                // The native value counts tenths of a bit: 10, 15 and 20.
                short stopBitsRawInt = GetAttributeInt16(NativeVisaAttribute.Stopbits);
                if (stopBitsRawInt == 15)
                    return SerialStopBitsMode.OneAndOneHalf;

                // Any raw value other than 15 or 20 reads back as One.
                return stopBitsRawInt == 20 ? SerialStopBitsMode.Two : SerialStopBitsMode.One;
            }
            set
            {
                // Only the three named modes are written; any other enum value throws before a
                // native call.
                switch (value)
                {
                    case SerialStopBitsMode.One:
                        SetAttributeInt16(NativeVisaAttribute.Stopbits, 10);
                        break;
                    case SerialStopBitsMode.OneAndOneHalf:
                        SetAttributeInt16(NativeVisaAttribute.Stopbits, 15);
                        break;
                    case SerialStopBitsMode.Two:
                        SetAttributeInt16(NativeVisaAttribute.Stopbits, 20);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, @"Only values One/OneAndOneHalf/Two are allowed.");
                }
            }
        }

        //<summary>Used to specify the method that the I/O library uses to end write operations.</summary>
        //<value>Method used to terminate write operations.</value>
        public SerialTerminationMethod WriteTermination
        {
            get { return (SerialTerminationMethod)GetAttributeInt16(NativeVisaAttribute.AsrlEndout); }
            set { SetAttributeInt16(NativeVisaAttribute.AsrlEndout, (short)value); }
        }
        //<summary>Used to specify the XOFF character used for XON/XOFF flow control (both on input and output).</summary>
        //<value>The XOFF character for XON/XOFF flow control.</value>
        public byte XOffCharacter
        {
            get { return GetAttributeByte(NativeVisaAttribute.AsrlXoffChar); }
            set { SetAttributeByte(NativeVisaAttribute.AsrlXoffChar, value); }
        }

        //<summary>Used to specify the XON character used for XON/XOFF flow control (both on input and output).</summary>
        //<value>The XON character for XON/XOFF flow control.</value>
        // Note XOn is used on the left and XON is used on the right.
        public byte XOnCharacter
        {
            get { return GetAttributeByte(NativeVisaAttribute.AsrlXonChar); }
            set { SetAttributeByte(NativeVisaAttribute.AsrlXonChar, value); }
        }

        #endregion Properties

        #region Methods

        /// <summary>Clears the specified buffer(s).</summary>
        public void Flush(IOBuffers buffers, Boolean discard)
        {
            // Only discarding is supported; false throws before the native call.
            if (!discard)
            {
                throw new NotSupportedException(
                    "Performing I/O to the device is not supported");
            }

            // The buffers flags are narrowed to short for the native call.
            int result = NativeMethods.viFlush(Handle, (short)buffers);
            NativeErrorHandler.CheckAndThrow(result);
        }


        /// <summary>Sets the size of the specified I/O buffer.</summary>
        public bool SetBufferSize(IOBuffers buffers, Int32 size)
        {
            // Negative sizes are rejected before the native call.
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            int result = NativeMethods.viSetBuf(Handle, (short)buffers, size);
            NativeErrorHandler.CheckAndThrow(result);
            // Warnings pass CheckAndThrow without an exception but make this return false; only an
            // exact zero returns true.
            return result == 0;
        }
        #endregion Methods
	}
}
