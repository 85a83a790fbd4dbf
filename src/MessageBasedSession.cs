using System;
using System.Linq;
using Ivi.Visa;
using Ivi.Visa.FormattedIO;
using VelreFen.Visa.Internal;

namespace VelreFen.Visa
{
    /// <summary>
    /// Represents an interface using a VISA session that provides a session to a resource and can be used to perform common operations 
    /// on a resource that supports 
    /// common message-based functionalities.
    /// </summary>
    /// <remarks>
    /// This class exposes methods that are specific to the functionality when using a message based interface.
    /// </remarks>
    public class MessageBasedSession : Session, IMessageBasedSession, INativeVisaSession
    {
        #region WrapperCommon
        /// <summary>
        /// Status returned when the event was already disabled.
        /// </summary>
        private const int EventAlreadyDisabledStatus = 0x3FFF0003;

        /// <summary>
	    /// Serves as the delegate for ServiceRequest event handling.
	    /// </summary>
	    private EventHandler<VisaEventArgs> _serviceRequestDelegate;

        private readonly NativeWrapperMessageBasedRawIO _rawIO;
        private IMessageBasedFormattedIO _formattedIO;
        /// <summary>
        /// The delegate passed to viInstallHandler is held in this field so the garbage collector
        /// cannot collect it while native code still holds its pointer. The same delegate is needed
        /// again for viUninstallHandler.
        /// </summary>
        private NativeMethods.ViEventHandler _callbackRoutine;
        private IMessageBasedRawIO _rawIOInterface;

        /// <summary>
        /// Gets and sets the buffer size used by methods that read from the buffer.  The default size is 4096 bytes.
        /// </summary>
        public int ReadBufferSize
        {
          get
          {
            return _rawIO.ReadBufferSize;
          }
          set
          {
            _rawIO.ReadBufferSize = value;
          }
        }

        /// <summary>
        /// Constructor for a message-based session that does not extend a session.
        /// </summary>
        /// <param name="resourceName">Specifies the resource name of the VISA composite device.</param>
        /// <param name="mode">Specifies the access Mode of the session (See <see cref="AccessModes"/>).</param>
        /// <param name="timeoutMilliseconds">Specifies the timeout in milliseconds for the session.</param>
        protected MessageBasedSession(string resourceName, AccessModes mode, int timeoutMilliseconds)
           : base(resourceName, mode, timeoutMilliseconds)
        {
            // RawIO and FormattedIO are built only after the base constructor has opened the
            // session, because both wrap this instance.
            _rawIO = new NativeWrapperMessageBasedRawIO(this);
            RawIO = _rawIO;
            FormattedIO = new MessageBasedFormattedIO(this);
        }

        /// <summary>
        /// Constructor for a message-based session that does not extend a session.
        /// </summary>
        /// <param name="resourceName">Specifies the resource name of the VISA composite device.</param>
        protected MessageBasedSession(string resourceName) : base(resourceName)
        {
          _rawIO = new NativeWrapperMessageBasedRawIO(this);
          RawIO = _rawIO;
          FormattedIO = new MessageBasedFormattedIO(this);
        }
        #endregion

      public override string ToString()
      {
         return IsOpened() ? String.Format("VISA Message-based session \"{0}\", vi={1}", ResourceName, Handle) : "VISA Message-based session (Inactive)";
      }

      #region Properties
        /// <summary>
        /// Gets information about formatted I/O.
        /// </summary>
        public IMessageBasedFormattedIO FormattedIO
        {
            get { return _formattedIO; }
            private set { _formattedIO = value; }
        }
        /// <summary>
        /// Gets information about raw I/O.
        /// </summary>
        public IMessageBasedRawIO RawIO
        {
            get { return _rawIOInterface; }
            private set { _rawIOInterface = value; }
        }
        /// <summary>
        /// Indicates the type of VISA resource.
        /// </summary>
        public IOProtocol IOProtocol
        {
            // Stored as a byte attribute. Setting it casts the enum to Byte, so only the low 8
            // bits of the value are sent.
            get { return (IOProtocol)GetAttributeByte(NativeVisaAttribute.IOProtocol); }
            set { SetAttributeByte(NativeVisaAttribute.IOProtocol, (Byte)value); }
        }
        /// <summary>
        /// Specifies the state of the END indicator that is sent at the end of a write operation.
        /// </summary>
        public bool SendEndEnabled
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.SendEndEnabled); }
            set { SetAttributeBoolean(NativeVisaAttribute.SendEndEnabled, value); }
        }
        /// <summary>
        /// Specifies the termination character.
        /// </summary>
        public byte TerminationCharacter
        {
            get { return GetAttributeByte(NativeVisaAttribute.TerminationCharacter); }
            set { SetAttributeByte(NativeVisaAttribute.TerminationCharacter, value); }
        }
        /// <summary>
        /// Specifies whether read operations end when a termination character is received.
        /// </summary>
        /// <remarks>
        /// If VISA determines that the specified termination character was encountered, it sets VI_SUCCESS_TERM_CHAR as the return value of reading operation.
        /// </remarks>
        public bool TerminationCharacterEnabled
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.TerminationCharacterEnabled); }
            set { SetAttributeBoolean(NativeVisaAttribute.TerminationCharacterEnabled, value); }
        }

        private int ServiceRequestCallback(int vi, ViEventType inEventType, int inContext, int inUserHandle)
        {
            if (_serviceRequestDelegate != null)
            {
                try
                {
                    // Subscriber exceptions are swallowed so none propagate back into the native
                    // callback. The callback always returns 0.
                    _serviceRequestDelegate(this, new VisaEventArgs((EventType)inEventType));
                }
                catch (Exception)
                {
                }
            }
            return 0;
        }

        #endregion

        #region Attribute Verbs
        /// <summary>
        /// Occurs when the end-user device sends a service request.
        /// </summary>
        public event EventHandler<VisaEventArgs> ServiceRequest
        {
            add
            {
                // The native handler is installed and enabled only for the first subscriber. Later
                // subscribers are just added to the delegate list.
                if (_serviceRequestDelegate == null || _serviceRequestDelegate.GetInvocationList().Length == 0)
                {
                    int userHandle = 0;

                    // install the event handler if it's not already there
                    _callbackRoutine = ServiceRequestCallback;
                    int status = NativeMethods.viInstallHandler(Handle, ViEventType.ViEventServiceRequest, _callbackRoutine, userHandle);
                    NativeErrorHandler.CheckAndThrow(status);

                    // enable event on the session
                    status = NativeMethods.viEnableEvent(Handle, ViEventType.ViEventServiceRequest, (int)EventMechanism.ViHandler, 0);
                    NativeErrorHandler.CheckAndThrow(status);
                }
                _serviceRequestDelegate += value;
            }
            remove
            {
                _serviceRequestDelegate -= value;

                // This runs whenever the list is empty after removal, including when the removed
                // delegate was never subscribed.
                if (_serviceRequestDelegate == null || _serviceRequestDelegate.GetInvocationList().Length == 0)
                {
                    int userHandle = 0;

                    // The event is disabled before the handler is uninstalled, so no callback can
                    // fire into a handler that is being removed.
                    int status = NativeMethods.viDisableEvent(Handle, ViEventType.ViEventServiceRequest, (int)EventMechanism.ViHandler);
                    NativeErrorHandler.CheckAndThrow(status);

                    // the event was already disabled
                    if (status == EventAlreadyDisabledStatus)
                        return;

                    // This is skipped when the native layer reports the event as already disabled.
                    status = NativeMethods.viUninstallHandler(Handle, ViEventType.ViEventServiceRequest, _callbackRoutine, userHandle);
                    NativeErrorHandler.CheckAndThrow(status);
                }
            }
        }
        #endregion

        #region Common Verbs
        /// <summary>
        /// Asserts software or hardware trigger.
        /// </summary>
        public void AssertTrigger()
        {
            int status = NativeMethods.viAssertTrigger(Handle, 0);
            NativeErrorHandler.CheckAndThrow(status);
        }
        /// <summary>
        /// Clears a device.
        /// </summary>
        /// <remarks>
        /// For USBTMC message-based sessions this function sets the IOProtocol session attribute to the Protocol parameter value, if the attribute was not already set to that value.
        /// </remarks>
        public void Clear()
        {
            if (FormattedIO != null)
            {
                // Formatted buffers are discarded before the device clear so that data buffered
                // before the clear is not read afterwards.
                FormattedIO.DiscardBuffers();
            }
            int status = NativeMethods.viClear(Handle);
            NativeErrorHandler.CheckAndThrow(status);
        }
        /// <summary>
        /// Retrieves the status byte of the device.
        /// </summary>
        /// <remarks>
        /// If the device is a USBTMC message-based device (IOProtocol is set to USB488), this function sets the IOProtocol session attribute to USB488, if the attribute was not already set to that value.
        /// </remarks>
        /// <returns>Returns the STATUS BYTE register.</returns>
        public StatusByteFlags ReadStatusByte()
        {
            short stb;
            int status = NativeMethods.viReadSTB(Handle, out stb);
            NativeErrorHandler.CheckAndThrow(status);
            // The 16-bit status byte is cast directly to the flags enum, and no bits are masked
            // off.
            return (StatusByteFlags)stb;
        }
        #endregion
    }
}
