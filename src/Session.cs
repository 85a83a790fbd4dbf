using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ivi.Visa;
using VelreFen.Visa.Internal;

namespace VelreFen.Visa
{
    /// <summary>
    /// Represents a VISA session to a resource and can be used to perform common operations on a resource.  
    /// </summary>
    /// <remarks>
    /// This class is not typically created directly. To create a session, first use the <see cref="GlobalResourceManager.Open(string)"/>
    /// surrogate for the VISA viOpen() function and a <see cref="GlobalResourceManager.Open(string,AccessModes,int)"/> to start a new session with 
    /// the specified resource.
    /// </remarks>
    public class Session : IVisaSession
    {
        #region WrapperCommon

        /// <summary>
        /// Specifies the maximum count of characters in a session attribute value
        /// </summary>
        public const int MaxAttributeStringSize = 1024;

        /// <summary>
        /// Event type value accepted in addition to the defined event types.
        /// </summary>
        private const int IOCompletionEventType = (int)ViEventType.ViEventIoCompletion;
        
        /// <summary>
        /// Denotes the session handle to a resource.
        /// </summary>
        private int _handle;

        /// <summary>
        /// Denotes the resource manager of session.
        /// </summary>
        private readonly NativeResourceManager _parentRM;

      public override string ToString()
      {
         // ResourceName is read from the native attribute, so ToString on an open session makes a
         // native call and can throw if that call fails.
         return (_handle != 0) ? String.Format("VISA session \"{0}\", vi={1}", ResourceName, Handle) : "VISA session (Inactive)";
      }

        /// <summary>
        /// Constructor for a session that does not extend the resource session of a session.
        /// </summary>
        /// <param name="resourceName">specifies the resource name of the VISA composite device</param>
        /// <param name="mode">specifies the access modes of the session.</param>
        /// <param name="timeoutMilliseconds">specifies the timeout period for operations on the session.</param>
        internal Session(string resourceName, AccessModes mode, int timeoutMilliseconds)
        {
            // A new resource manager is created for every session. Its handle is what viOpen opens
            // against, and Close releases it.
            _parentRM = new NativeResourceManager();

            // An empty name is rejected with ArgumentNullException, the same as null.
            if (String.IsNullOrEmpty(resourceName))
                throw new System.ArgumentNullException("resourceName");
            // Zero is accepted as a timeout. Only negative values are refused.
            if (timeoutMilliseconds < 0) 
                throw new ArgumentOutOfRangeException("timeoutMilliseconds", timeoutMilliseconds, "Timeout value must be >= 0.");

            _handle = 0;

            int retVal = NativeMethods.viOpen(_parentRM.Handle, resourceName, (int)mode, timeoutMilliseconds, out _handle);
            // The resource name is added to the error text so a failed open identifies which
            // resource it was.
            NativeErrorHandler.CheckAndThrow(retVal, "Resource Name: '" + resourceName + "'");
        }

        /// <summary>
        /// Constructor for a session that does not extend the session of a resource manager session.
        /// </summary>
        /// <param name="resourceName">specifies the resource name of the VISA composite device</param>
        internal Session(string resourceName) : this(resourceName, AccessModes.None, 3000 /* milliseconds */)
		{
        }

        /// <summary>
        /// Check if the specified hardware interface type is allowed for a session.
        /// </summary>
        /// <param name="resourceName">specifies the resource name of the VISA composite device</param>
        /// <param name="checkResourceType">specifies if the hardwareInterface parameter will be evaluated or not</param>
        /// <param name="allowedHardwareInterfaceType">specifies the allowed session type</param>
        internal void CheckResourceType(string resourceName, bool checkResourceType, HardwareInterfaceType allowedHardwareInterfaceType)
        {
            // When checkResourceType is false this is a no-op, and a session of any interface type
            // is kept.
            if (checkResourceType)
            {
                // Custom turns the type check off. Any other value must equal the type the open
                // session reports.
                if (allowedHardwareInterfaceType != HardwareInterfaceType.Custom
                    && HardwareInterfaceType != allowedHardwareInterfaceType)
                {
                    // The constructor that called this throws, so no caller ever gets the object.
                    // The native session is closed here so the handle opened by viOpen is not left
                    // behind.
                    Close();
                    throw new VisaException(String.Format("Opening '{0}' as {1} session failed", resourceName, allowedHardwareInterfaceType));
                }
            }
        }
        #endregion

        #region Properities
        /// <summary>
        /// Gets the Handle of a session.
        /// </summary>
        public int Handle
        {
            get { return _handle; }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Closes the current session.
        /// </summary>
        internal void Close()
        {
            // The session handle is reset to zero whether or not viClose ran, so a second Close
            // does nothing for the session handle. Dispose and the finalizer can both reach this
            // safely.
            if (_handle != 0)
            {
                // viClose is skipped once the resource manager is already closed. Its return
                // status is not checked, so Close does not throw for a failed native close.
                if (_parentRM.Handle != 0)
                {
                    NativeMethods.viClose(_handle);
                }
                _handle = 0;
            }
            // The resource manager is owned by this session (created in the constructor), so it is
            // closed here together with the session handle. It is missing when the constructor
            // threw creating it.
            if (_parentRM != null && _parentRM.Handle != 0)
            {
                _parentRM.Close();
            }
        }

        /// <summary>
        /// Checks if session opened.
        /// </summary>
        /// <returns>True, if _handle != 0, otherweise false</returns>
        public bool IsOpened()
        {
            // Reflects only whether the handle is non-zero. It makes no native call, so it cannot
            // detect a device that is no longer reachable.
            return _handle != 0;
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Accepts only named EventType values plus IOCompletionEventType, so the int-based
        /// overloads reject unknown codes before any native call.
        /// </summary>
        private void CheckEventType(int eventType)
        {
            // Enum.IsDefined needs the value boxed as the enum's own underlying type. Changing
            // this cast without matching EventType's underlying type makes the call throw instead
            // of returning false. A negative int becomes a large uint and fails the check, unless
            // it equals IOCompletionEventType.
            if (!Enum.IsDefined(typeof(EventType), (uint)eventType) &&
                eventType != IOCompletionEventType)
            {
                // Specified index do not exist
                throw new VisaException("Event index " + eventType + " not available.");
            }
        }

        /// <summary>
        /// Disables notification for a specified event type (mechanisms).
        /// </summary>
        /// <param name="eventType">Specifies which event mechanisms to disable.</param>
        public void DisableEvent(int eventType)
        {
            CheckEventType(eventType);
            DisableEvent((EventType)eventType);
        }        
        /// <summary>
        /// Discards the queued event of the specified type from the specified session
        /// </summary>
        /// <param name="eventType">Specifies the type of events to be discarded from the event queue.</param>
        public void DiscardEvents(int eventType)
        {
            CheckEventType(eventType);
            DiscardEvents((EventType)eventType);
        }   
        /// <summary>
        /// Enables notification for a specified event type (mechanisms).
        /// </summary>
        /// <param name="eventType">Specifies the type of event whose notification mechanisms need to be enabled.</param>
        public void EnableEvent(int eventType)
        {
            CheckEventType(eventType);
            EnableEvent((EventType)eventType);
        }        

        #endregion

        #region Attribute Accessor
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public bool GetAttributeBoolean(int attribute)
        {
            // Any non-zero native value reads as true, not only 1.
            return GetAttributeInt32(attribute) != 0;
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public bool GetAttributeBoolean(NativeVisaAttribute attribute)
        {
            return GetAttributeBoolean((int) attribute);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public byte GetAttributeByte(int attribute)
        {
            // The cast keeps only the low 8 bits of the 32-bit value. For example, 0x1FF becomes
            // 0xFF (255).
            return (byte)GetAttributeInt32(attribute);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public byte GetAttributeByte(NativeVisaAttribute attribute)
        {
            return GetAttributeByte((int) attribute);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public short GetAttributeInt16(int attribute)
        {
            // The cast keeps only the low 16 bits. For example, 70000 becomes 4464, which is 70000
            // - 65536.
            return (short)GetAttributeInt32(attribute);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public short GetAttributeInt16(NativeVisaAttribute attribute)
        {
            return GetAttributeInt16((int) attribute);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public int GetAttributeInt32(int attribute)
        {
            int value;
            int status = NativeMethods.viGetAttribute(Handle, attribute, out value);
            NativeErrorHandler.CheckAndThrow(status);
            return value;
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public int GetAttributeInt32(NativeVisaAttribute attribute)
        {
            return GetAttributeInt32((int) attribute);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public long GetAttributeInt64(int attribute)
        {
            // Only a 32-bit read is made and the result is taken as unsigned. A native value of
            // 0xFFFFFFFF comes back as 4294967295, not -1.
            return (uint)GetAttributeInt32(attribute);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public long GetAttributeInt64(NativeVisaAttribute attribute)
        {
            return GetAttributeInt64((int) attribute);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public String GetAttributeStringWithSize(int attribute, int size)
        {
            // size sets the initial capacity of the buffer handed to the native call.
            // GetAttributeString always passes MaxAttributeStringSize (1024).
            StringBuilder attributeValue = new StringBuilder(size);
            int status = NativeMethods.viGetAttribute(Handle, attribute, attributeValue);
            // The text is taken before the status check. If the check throws, the partly filled
            // buffer is discarded.
            string result = attributeValue.ToString();
            NativeErrorHandler.CheckAndThrow(status);
            return result;
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public String GetAttributeString(int attribute)
        {
            return GetAttributeStringWithSize(attribute, MaxAttributeStringSize);
        }
        /// <summary>
        /// Retrieves the state of a session attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <returns>Current attribute state</returns>
        public String GetAttributeString(NativeVisaAttribute attribute)
        {
            return GetAttributeString((int) attribute);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeBoolean(int attribute, bool value)
        {
            // true is always sent as 1, which matches how GetAttributeBoolean reads any non-zero
            // value as true.
            int val = value ? 1 : 0;
            SetAttributeInt32(attribute, val);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeBoolean(NativeVisaAttribute attribute, bool value)
        {
            int val = value ? 1 : 0;
            SetAttributeInt32(attribute, val);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeByte(int attribute, byte value)
        {
            // The byte widens without sign, so 0xFF is sent as 255.
            SetAttributeInt32(attribute, value);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeByte(NativeVisaAttribute attribute, byte value)
        {
            SetAttributeInt32(attribute, value);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeInt16(int attribute, short value)
        {
            // The short is sign-extended, so -1 is sent as 0xFFFFFFFF.
            SetAttributeInt32(attribute, value);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeInt16(NativeVisaAttribute attribute, short value)
        {
            SetAttributeInt32(attribute, value);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeInt32(int attribute, int value)
        {
            int retVal = NativeMethods.viSetAttribute(Handle, attribute, value);
            NativeErrorHandler.CheckAndThrow(retVal);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeInt32(NativeVisaAttribute attribute, int value)
        {
            SetAttributeInt32((int) attribute, value);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeInt64(int attribute, long value)
        {
            // Only the low 32 bits are kept. For example, 0x100000005 is sent as 5, and 0x80000000
            // is sent as int.MinValue.
            SetAttributeInt32(attribute, (int)value);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeInt64(NativeVisaAttribute attribute, long value)
        {
            // This goes through the NativeVisaAttribute Int32 overload, which applies the same
            // 32-bit truncation.
            SetAttributeInt32(attribute, (int)value);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeString(int attribute, String value)
        {
            // Internal string is 0 terminated
            StringBuilder attributeValue = new StringBuilder(value + '\x00');
            // A null value concatenates as an empty string, so null is sent as a lone terminator,
            // the same as "".
            int status = NativeMethods.viSetAttribute(Handle, attribute, attributeValue);
            NativeErrorHandler.CheckAndThrow(status);
        }
        /// <summary>
        /// Sets the state of an attribute.
        /// </summary>
        /// <param name="attribute">Specifies the session attribute from which to retrieve the value.</param>
        /// <param name="value">The state of the attribute to be set for the specified session.</param>
        public void SetAttributeString(NativeVisaAttribute attribute, String value)
        {
            SetAttributeString((int) attribute, value);
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.s</param>
        /// <returns>Returns an object which represents the content of the event. The type of the
        /// object returned depend on the mechanism for handling the event. For handlers, it is the 
        /// same object that was passed to the handler.In case of a Queue it is returned by viWaitOnEvent()</returns>
        public INativeVisaEventArgs WaitOnEvent(int eventType)
        {
            EventQueueStatus status;
            // The default wait is the session's current TimeoutMilliseconds, read from the native
            // attribute at call time.
            return WaitOnEvent(eventType, TimeoutMilliseconds, out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.s</param>
        /// <param name="timeoutMilliseconds">Specifies the time interval (in milliseconds) to wait for the specified event to occur before
        /// aborting the operation</param>
        /// <returns>Returns an object which represents the content of the event. The type of the
        /// object returned depend on the mechanism for handling the event. For handlers, it is the 
        /// same object that was passed to the handler.In case of a Queue it is returned by viWaitOnEvent()</returns>
        public INativeVisaEventArgs WaitOnEvent(int eventType, int timeoutMilliseconds)
        {
            EventQueueStatus status;
            return WaitOnEvent(eventType, timeoutMilliseconds, out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for</param>
        /// <param name="status">Status information</param>
        /// <returns>Returns an object which represents the content of the event. The type of the
        /// object returned depend on the mechanism for handling the event. For handlers, it is the 
        /// same object that was passed to the handler.In case of a Queue it is returned by viWaitOnEvent()</returns>
        public INativeVisaEventArgs WaitOnEvent(int eventType, out EventQueueStatus status)
        {
            return WaitOnEvent(eventType, TimeoutMilliseconds, out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.s</param>
        /// <param name="timeout">Specifies the time interval to wait for the specified event to occur before
        /// aborting the operation</param>
        /// <returns>Returns an object which represents the content of the event. The type of the
        /// object returned depend on the mechanism for handling the event. For handlers, it is the 
        /// same object that was passed to the handler.In case of a Queue it is returned by viWaitOnEvent()</returns>
        public INativeVisaEventArgs WaitOnEvent(int eventType, TimeSpan timeout)
        {
            EventQueueStatus status;
            // Convert.ToInt32 rounds half to even (2.5 ms becomes 2, 3.5 ms becomes 4). It throws
            // OverflowException for spans beyond Int32 range, such as TimeSpan.MaxValue.
            return WaitOnEvent(eventType, Convert.ToInt32(timeout.TotalMilliseconds), out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.s</param>
        /// <param name="timeoutMilliseconds">Specifies the time interval (in milliseconds) to wait for the specified event to occur before
        /// aborting the operation</param>
        /// <param name="status">Status information</param>
        /// <returns>Returns an object which represents the content of the event. The type of the
        /// object returned depend on the mechanism for handling the event. For handlers, it is the 
        /// same object that was passed to the handler.In case of a Queue it is returned by viWaitOnEvent()</returns>
        public INativeVisaEventArgs WaitOnEvent(int eventType, int timeoutMilliseconds, out EventQueueStatus status)
        {
            // The int is validated before it is cast, so IOCompletionEventType can pass even
            // though it is not a named EventType member.
            CheckEventType(eventType);
            return _WaitOnEventNativeArgs((EventType) eventType, timeoutMilliseconds, out status);
        }

        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.s</param>
        /// <param name="timeout">Specifies the time interval to wait for the specified event to occur before
        /// aborting the operation</param>
        /// <param name="status">Status information</param>
        /// <returns>Returns an object which represents the content of the event. The type of the
        /// object returned depend on the mechanism for handling the event. For handlers, it is the 
        /// same object that was passed to the handler.In case of a Queue it is returned by viWaitOnEvent()</returns>
        public INativeVisaEventArgs WaitOnEvent(int eventType, TimeSpan timeout, out EventQueueStatus status)
        {
            return WaitOnEvent(eventType, Convert.ToInt32(timeout.TotalMilliseconds), out status);
        }

      /// <summary>
      /// These values go straight to the native event calls as the mechanism argument, so they must
      /// match the VISA mechanism codes.
      /// </summary>
      protected enum EventMechanism
      {
         ViNull = 0,
         ViQueue = 1,
         ViHandler = 2,
      }

      private bool _synchronizeCallbacks;

        /// <summary>
        /// Disables notification for a specified event type (mechanisms).
        /// </summary>
        /// <param name="eventType">Specifies which event mechanisms to disable.</param>
        public void DisableEvent(EventType eventType)
        {
            // The int and EventType overloads always use the queue mechanism. Handler-based
            // delivery is managed separately, by the service request event in MessageBasedSession.
            int status = NativeMethods.viDisableEvent(Handle, (ViEventType)eventType, (int)EventMechanism.ViQueue);
            NativeErrorHandler.CheckAndThrow(status);
        }        
        /// <summary>
        /// Discards the queued events of the specified type.
        /// </summary>
        /// <param name="eventType">Specifies which event mechanisms to discard.</param>
        public void DiscardEvents(EventType eventType)
        {
            int status = NativeMethods.viDiscardEvents(Handle, (ViEventType)eventType, (int)EventMechanism.ViQueue);
            NativeErrorHandler.CheckAndThrow(status);
        }        
        /// <summary>
        /// Enables notification for a specified event (mechanisms).
        /// </summary>
        /// <param name="eventType">Specifies the type of event whose notification mechanisms need to be enabled.</param>
        public void EnableEvent(EventType eventType)
        {
            // The final 0 is the filter context argument, which is always passed as zero here.
            int status = NativeMethods.viEnableEvent(Handle, (ViEventType)eventType, (int)EventMechanism.ViQueue, 0);
            NativeErrorHandler.CheckAndThrow(status);
        }        

        #endregion

        #region Locking and Unlocking
        /// <summary>
        /// Indicates the current event queue capacity.
        /// </summary>
        public int EventQueueCapacity
        {
            get { return GetAttributeInt32(NativeVisaAttribute.QueueLength); }
            set { SetAttributeInt32(NativeVisaAttribute.QueueLength, value); }
        }
        /// <summary>
        /// Indicates the name of the hardware interface used by a specified session
        /// </summary>
        public String HardwareInterfaceName
        {
            get { return GetAttributeString(NativeVisaAttribute.HardwareInterfaceName); }
        }
        /// <summary>
        /// Indicates the board number of the hardware interface used by a specified session.
        /// </summary>
        public Int16 HardwareInterfaceNumber
        {
            get { return GetAttributeInt16(NativeVisaAttribute.HardwareInterfaceNumber); }
        }
        /// <summary>
        /// Indicates the type of the hardware interface used by a specified session.
        /// </summary>
        public HardwareInterfaceType HardwareInterfaceType
        {
            // CheckResourceType reads this property, so it must work on a session that has just
            // been opened.
            get { return (HardwareInterfaceType)GetAttributeInt32(NativeVisaAttribute.HardwareInterfaceType); }
        }
        /// <summary>
        /// Establishes a mechanism for sharing the ability to perform various operation and 
        /// access attributes in a session.
        /// </summary>
        /// <param name="timeoutMilliseconds">Specifies the time interval (in milliseconds) to wait for the specified event to occur before
        /// aborting the operation.</param>
        /// <param name="sharedKey">The access key to be returned if successful.</param>
        /// <returns>The access key assigned by the driver.</returns>
        public String LockResource(int timeoutMilliseconds, String sharedKey)
        {
            StringBuilder accessKey = new StringBuilder(MaxAttributeStringSize);
            // This is a shared lock. sharedKey is the requested key, and the key the driver grants
            // is written into the 1024-character buffer and returned.
            int status = NativeMethods.viLock(Handle, (int)LockType.Shared, timeoutMilliseconds, sharedKey, accessKey);
            NativeErrorHandler.CheckAndThrow(status);
            return accessKey.ToString();
        }
        /// <summary>
        /// Establishes a mechanism for sharing the ability to perform various operation and 
        /// access attributes in a session.
        /// </summary>
        /// <param name="timeout">Specifies the time interval to wait for the specified event to occur before
        /// aborting the operation.</param>
        /// <param name="sharedKey">The access key to be returned if successful.</param>
        /// <returns>The access key assigned by the driver.</returns>
        public String LockResource(TimeSpan timeout, String sharedKey)
        {
            // Uses the same TimeSpan rounding and overflow rules as the WaitOnEvent TimeSpan
            // overloads.
            return LockResource(Convert.ToInt32(timeout.TotalMilliseconds), sharedKey);

        }
        /// <summary>
        /// Establishes a mechanism for sharing the ability to perform various operation and 
        /// access attributes in a session.
        /// </summary>
        /// <param name="timeoutMilliseconds">Specifies the time interval (in milliseconds) to wait for the specified event to occur before
        /// aborting the operation.</param>
        public void LockResource(int timeoutMilliseconds)
        {
            // Only this exclusive overload rejects a negative timeout before the native call.
            if (timeoutMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            }
            StringBuilder accessKey = new StringBuilder(MaxAttributeStringSize);
            // An exclusive lock passes an empty requested key. The driver's returned key is not
            // used.
            int status = NativeMethods.viLock(Handle, (int)LockType.Exclusive, timeoutMilliseconds, "", accessKey);
            NativeErrorHandler.CheckAndThrow(status);
        }
        /// <summary>
        /// Establishes a mechanism for sharing the ability to perform various operation and 
        /// access attributes in a session.
        /// </summary>
        /// <param name="timeout">Specifies the time interval (in milliseconds) to wait for the specified event to occur before
        /// aborting the operation.</param>
        public void LockResource(TimeSpan timeout)
        {
            LockResource(Convert.ToInt32(timeout.TotalMilliseconds));
        }
        /// <summary>
        /// Establishes a mechanism for sharing the ability to perform various operation and 
        /// access attributes in a session.
        /// </summary>
        public void LockResource()
        {
            // Waits as long as the session's current I/O timeout, read from the native attribute.
            LockResource(TimeoutMilliseconds);
        }

        #endregion

        #region Identification Accessors

        /// <summary>
        /// Resource class, for example: "INSTR".
        /// </summary>
        public String ResourceClass
        {
            get { return GetAttributeString(NativeVisaAttribute.ResourceClass); }
        }
        /// <summary>
        /// Unique logical identifier reflecting the version of the VISA specification that the driver is using.
        /// </summary>
        public Version ResourceImplementationVersion
        {
            // The version and manufacturer properties come from the session's own resource
            // manager, not from session attributes.
            get { return _parentRM.ImplementationVersion; }
        }
        /// <summary>
        /// Current locking state of the visa session.
        /// </summary>
        public ResourceLockState ResourceLockState
        {
            get { return (ResourceLockState)GetAttributeInt32(NativeVisaAttribute.ResourceLockState); }
        }
        /// <summary>
        /// A value that corresponds to the Manufacturer ID for the driver. 
        /// VXI-6 describes a system of allocating Manufacturer IDs. 
        /// The VXI-6 document can be freely downloaded from the web at http://www.vxi.org.
        /// </summary>
        public Int16 ResourceManufacturerId
        {
            get { return _parentRM.ManufacturerId; }
        }
        /// <summary>
        /// Resource manufacturer name
        /// </summary>
        public String ResourceManufacturerName
        {
            get { return _parentRM.ManufacturerName; }
        }
        /// <summary>
        /// Unique symbolic name of a resource.
        /// </summary>
        public String ResourceName
        {
            get { return GetAttributeString(NativeVisaAttribute.ResourceName); }
        }
        /// <summary>
        /// Unique logical identifier reflecting the version of the VISA specification that the driver is using.
        /// </summary>
        public Version ResourceSpecificationVersion
        {
            get { return _parentRM.SpecificationVersion; }
        }

        #endregion

        #region Miscellaneous Accessors

        /// <summary>
        /// VISA implementation property to execute event callbacks one at a time or simultaneously.
        /// </summary>
        public bool SynchronizeCallbacks
        {
            get { return _synchronizeCallbacks; }
            set { _synchronizeCallbacks = value; }
        }
        /// <summary>
        /// Milliseconds used by Visa operations (Visa.IO*, Visa.Lock*, etc.)
        /// </summary>
        public int TimeoutMilliseconds
        {
            // Nothing is cached. Every get and set of the timeout is a native attribute call on
            // the open handle.
            get { return GetAttributeInt32(NativeVisaAttribute.TimeoutValue); }
            set { SetAttributeInt32(NativeVisaAttribute.TimeoutValue, value); }
        }

        /// <summary>
        /// Relinquishes a lock for the specified resource.
        /// </summary>
        public void UnlockResource()
        {
            int status = NativeMethods.viUnlock(Handle);
            NativeErrorHandler.CheckAndThrow(status);
        }

        #endregion

        #region Waiting and Catching Event
        private INativeVisaEventArgs _WaitOnEventNativeArgs(EventType eventType, int timeoutMilliseconds, out EventQueueStatus status)
        {
            ViEventType responseEventType;
            int outHandleFromEvent;
            // The native call also returns an event context handle, and it is handed to
            // NativeVisaEventArgs together with the event type.
            int waitStatus = NativeMethods.viWaitOnEvent(Handle, (ViEventType)eventType, timeoutMilliseconds, out responseEventType, out outHandleFromEvent);
            NativeErrorHandler.CheckAndThrow(waitStatus);
            // status is assigned only after CheckAndThrow returns, so the out value is always a
            // status that check accepted.
            status = (EventQueueStatus)waitStatus;
            VisaEventArgs eventArgs = new VisaEventArgs((EventType)responseEventType);
            return new NativeVisaEventArgs(eventArgs, outHandleFromEvent);
        }

        private VisaEventArgs _WaitOnEventArgs(EventType eventType, int timeoutMilliseconds, out EventQueueStatus status)
        {
          ViEventType result;
          // IntPtr.Zero requests no event context, so this path returns only the event type that
          // occurred.
          var waitStatus = NativeMethods.viWaitOnEvent(Handle, (ViEventType)eventType, timeoutMilliseconds, out result, IntPtr.Zero);
          NativeErrorHandler.CheckAndThrow(waitStatus);
          status = (EventQueueStatus)waitStatus;
          return new VisaEventArgs((EventType)result);
        }

        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.</param>
        /// <param name="timeout">Specifies the time interval to wait for the specified event to occur before
        /// aborting the operation</param>
        /// <param name="status">Status information</param>
        /// <returns>Returns an object representing metadata about the even that was wait for.</returns>
        public VisaEventArgs WaitOnEvent(EventType eventType, TimeSpan timeout, out EventQueueStatus status)
        {
            return WaitOnEvent(eventType, Convert.ToInt32(timeout.TotalMilliseconds), out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.</param>
        /// <param name="timeoutMilliseconds">Specifies the time interval (in milliseconds) to wait for the specified event to occur before
        /// aborting the operation</param>
        /// <param name="status">Status information</param>
        /// <returns>Returns an object representing metadata about the even that was wait for.</returns>
        public VisaEventArgs WaitOnEvent(EventType eventType, int timeoutMilliseconds, out EventQueueStatus status)
        {
            return _WaitOnEventArgs(eventType, timeoutMilliseconds, out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.</param>
        /// <param name="timeout">Specifies the time interval to wait for the specified event to occur before
        /// aborting the operation</param>
        /// <returns>Returns an object representing metadata about the even that was wait for.</returns>
        public VisaEventArgs WaitOnEvent(EventType eventType, TimeSpan timeout)
        {
            EventQueueStatus status;
            return WaitOnEvent(eventType, Convert.ToInt32(timeout.TotalMilliseconds), out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.</param>
        /// <param name="timeoutMilliseconds">Specifies the time interval (in milliseconds) to wait for the specified event to occur before
        /// aborting the operation</param>
        /// <returns>Returns an object representing metadata about the even that was wait for.</returns>
        public VisaEventArgs WaitOnEvent(EventType eventType, int timeoutMilliseconds)
        {
            EventQueueStatus status;
            return WaitOnEvent(eventType, timeoutMilliseconds, out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.</param>
        /// <param name="status">Status information</param>
        /// <returns>Returns an object representing metadata about the even that was wait for.</returns>
        public VisaEventArgs WaitOnEvent(EventType eventType, out EventQueueStatus status)
        {
            return WaitOnEvent(eventType, TimeoutMilliseconds, out status);
        }
        /// <summary>
        /// Waits for an occurrence of the specified event for this session.
        /// </summary>
        /// <param name="eventType">Specifies the type of events to check for.</param>
        /// <returns>Returns an object representing metadata about the even that was wait for.</returns>
        public VisaEventArgs WaitOnEvent(EventType eventType)
        {
            EventQueueStatus status;
            return WaitOnEvent(eventType, out status);
        }
        #endregion

        #region IDisposable overrides
        /// <summary>
        /// Closes the current session.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Close has already run here. Suppressing finalization stops the finalizer from
            // repeating a Close that would only find zero handles.
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Close runs on both the dispose path and the finalizer path, because it only releases
            // native handles and touches no other managed objects.
            Close();
        }
        /// <summary>
        /// Destructor of VISA session
        /// </summary>
        ~Session()
        {
            // If Dispose was never called, this path still closes the native session and the
            // resource manager.
            Dispose(false);
        }
        #endregion
    }
}
