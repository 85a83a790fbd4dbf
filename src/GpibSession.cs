using System;
using System.Linq;
using Ivi.Visa;
using VelreFen.Visa.Internal;

namespace VelreFen.Visa
{
    /// <summary>
    /// Represents an interface using a VISA session that provides a session to a resource and can be used to perform common operations 
    /// on a resource that supports GPIB functionalities.
    /// </summary>
    /// <remarks>
    /// This class exposes methods that are specific to the functionality when using a GPIB interface.
    /// </remarks>
    public sealed class GpibSession : MessageBasedSession, IGpibSession
    {
      public override string ToString()
      {
         // Only a positive handle counts as active here. Reading ResourceName makes a native call.
         return (Handle > 0) ? String.Format("VISA GPIB session \"{0}\", vi={1}", ResourceName, Handle) : "VISA GPIB session (Inactive)";
      }

        /// <summary>
        /// Constructor for a GPIB session that extends a message-based session.
        /// </summary>
        /// <param name="resourceName">Specifies the resource name of the VISA composite device.</param>
        /// <param name="mode">Specifies the access Mode of the session (See <see cref="AccessModes"/>).</param>
        /// <param name="timeoutMilliseconds">Specifies the timeout in milliseconds for the session.</param>
        /// <param name="checkResourceType">Indicates if check session type or not.</param>
        public GpibSession(string resourceName, AccessModes mode, int timeoutMilliseconds, bool checkResourceType)
            : base(resourceName, mode, timeoutMilliseconds)
        {
            // Only this constructor can turn the interface check on. When it is on, a non-GPIB
            // resource makes the constructor close the session and throw.
            CheckResourceType(resourceName, checkResourceType, HardwareInterfaceType.Gpib);
        }

        /// <summary>
        /// Constructor for a GPIB session that extends a message-based session.
        /// </summary>
        /// <param name="resourceName">Specifies the resource name of the VISA composite device.</param>
        /// <param name="mode">Specifies the access Mode of the session (See <see cref="AccessModes"/>).</param>
        /// <param name="timeoutMilliseconds">Specifies the timeout in milliseconds for the session.</param>
        public GpibSession(string resourceName, AccessModes mode, int timeoutMilliseconds)
            : base(resourceName, mode, timeoutMilliseconds)
        {
            // false skips the interface check, so this overload accepts any resource type.
            CheckResourceType(resourceName, false, HardwareInterfaceType.Gpib);
        }

        /// <summary>
        /// Constructor for a GPIB session that extends a message-based session.
        /// </summary>
        /// <param name="resourceName">Specifies the resource name of the VISA composite device.</param>
        public GpibSession(string resourceName)
            : base(resourceName, AccessModes.None, 3000)
        {
            // This overload uses no access mode and a 3000 ms timeout, the same defaults as
            // Session(string), and skips the interface check.
            CheckResourceType(resourceName, false, HardwareInterfaceType.Gpib);
        }
        /// <summary>
        /// Indicates if direct memory access is used or not.
        /// </summary>
        public bool AllowDma
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.AllowDmaOperation); }
            set { SetAttributeBoolean(NativeVisaAttribute.AllowDmaOperation, value); }
        }
        /// <summary>
        /// Indicates the primary address of the GPIB device used by the given session.
        /// </summary>
        public Int16 PrimaryAddress
        {
            get { return GetAttributeInt16(NativeVisaAttribute.PrimaryAddress); }
        }
        /// <summary>
        /// Indicates if Resource Addressing Mechanism is enable or not.
        /// </summary>
        /// <remarks>
        /// When this attribute state is set to True, this attribute allows specifying wether to use the viGpibCommand() operation 
        /// to read from or write to an open device. The viGpibCommand() operations address the device via the interface 
        /// without first telling the device that it should listen.
        /// </remarks>
        public bool ReaddressingEnabled
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.GpibReadAddrToggle); }
            set { SetAttributeBoolean(NativeVisaAttribute.GpibReadAddrToggle, value); }
        }
        /// <summary>
        /// Indicates the current state of the hardware REN line of the hardware interface that is used by the given session.
        /// </summary>
        public LineState RenState
        {
            // The attribute is read as 16 bits and cast to LineState.
            get { return (LineState)GetAttributeInt16(NativeVisaAttribute.GpibRenState); }
        }
        /// <summary>
        /// Indicates the secondary address of the GPIB device used by the given session.
        /// </summary>
        public Int16 SecondaryAddress
        {
            get { return GetAttributeInt16(NativeVisaAttribute.SecondaryAddress); }
        }
        /// <summary>
        /// Indicates if Resource Addressing Mechanism is enable or not.
        /// </summary>
        /// <remarks>
        ///  When this attribute state is set to False, viClose() automatically addresses devices before closing sessions. 
        ///  When this attribute is set to True, viClose() behaves normally, but may not address 
        /// the instrument when you close the session.
        /// </remarks>
        public bool UnaddressingEnabled
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.GpibUnaddrEn); }
            set { SetAttributeBoolean(NativeVisaAttribute.GpibUnaddrEn, value); }
        }

        private void SendRemoteLocalCommand(short mode)
        {
            // Both public overloads cast their enum to short and pass it straight through, so the
            // enum values must be the native REN mode codes.
            int status = NativeMethods.viGpibControlREN(Handle, mode);
            NativeErrorHandler.CheckAndThrow(status);
        }
        /// <summary>
        /// Controls the state of the GPIB Remote Enable (REN) interface line.
        /// </summary>
        public void SendRemoteLocalCommand(RemoteLocalMode mode)
        {
            SendRemoteLocalCommand((short)mode);
        }
        /// <summary>
        /// Controls the state of the GPIB Remote Enable (REN) interface line.
        /// </summary>
        public void SendRemoteLocalCommand(GpibInstrumentRemoteLocalMode mode)
        {
            SendRemoteLocalCommand((short)mode);
        }

        #region IDisposable overrides
        protected override void Dispose(bool disposing)
        {
            // Only forwards to the base class, which closes the session and the resource manager.
            base.Dispose(disposing);
        }
        #endregion
    }
}
