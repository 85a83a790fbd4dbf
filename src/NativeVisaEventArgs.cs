#region Using directives
using System;
using System.Text;
using Ivi.Visa;
using VelreFen.Visa.Internal;
#endregion	

namespace VelreFen.Visa
{
    /// <summary>
    /// Provides a proprietary implementation of the <see cref="INativeVisaEventArgs" /> interface.
    /// </summary>
    /// <remarks>
    /// In addition to the functions and attributes specified in the IVI Foundation VISA 5.1 specification, this implementation provides methods
    /// for getting attributes as strings, int16, int32, int64, doubles, and boolean.
    /// </remarks>
    public sealed class NativeVisaEventArgs : INativeVisaEventArgs
    {
        ///<summary>
        /// This attribute is nice to have because it shows session number 
        /// the event belongs to. Although the event is being sent to <see cref="IVisaSession"/>
        /// it is extraordinarily helpful to multiplex events in case of multithreaded 
        /// application using a given session or multiple sessions using common handler.
        ///</summary>
        private readonly int _session;

        /// <summary>
        /// Constructs of the visa event class
        /// </summary>
        /// <param name="eventArgs">The ivi visa wrapper of implementation of the event args independent from underlying operating system and binary libraries</param>
        /// <param name="eventSession">Session number from <see cref="Int32"/> hande of unmanaged wrappers</param>
        public NativeVisaEventArgs(VisaEventArgs eventArgs, Int32 eventSession)
        {
            // _session is the handle for every attribute read and the one Dispose passes to
            // viClose.
            EventArgs = eventArgs;
            _session = eventSession;
        }

        #region INativeVisaEventArgs Members

        /// <summary>
        /// This class wraps payload part of the event provided by p/invoke interface from VISA library
        /// </summary>
		public VisaEventArgs EventArgs { get; private set; }

        #endregion		

        /// <summary>
        /// Allows an <see cref="Object"/> to attempt to free resources and perform other cleanup operations before the <see cref="Object"/> is reclaimed by garbage collection.
        /// </summary>
        ~NativeVisaEventArgs()
        {
            // Passes false, which Dispose(bool) treats as doing nothing.
            Dispose(false);
        }

        /// <summary>
        /// Gets the value of the specified boolean attribute for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>A <see cref="Boolean" /> representing attribute state; The state of attribute.
        /// <list type="table">
        /// <listheader><description>Return Value</description><description>State</description></listheader>
        /// <item><description>0</description><description>false</description></item>
        /// <item><description>1</description><description>true</description></item>
        /// </list>
        ///</returns>
        public bool GetAttributeBoolean(int attribute)
        {
            Int32 value = GetAttributeInt32(attribute);
            // Any nonzero value counts as true, not only 1; a raw 2 reads as true.
            return (value != 0);
        }

        /// <summary>
        /// Gets the value of the specified boolean attribute for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>A <see cref="Boolean" /> representing attribute state; The state of attribute.
        /// <list type="table">
        /// <listheader><description>Return Value</description><description>State</description></listheader>
        /// <item><description>0</description><description>false</description></item>
        /// <item><description>1</description><description>true</description></item>
        /// </list>
        ///</returns>
        public bool GetAttributeBoolean(NativeVisaAttribute attribute)
        {
            return GetAttributeBoolean((int)attribute);
        }

        /// <summary>
        /// Gets the value of the specified byte attribute for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>A <see cref="Byte" /> representing the attribute state.</returns>
        public byte GetAttributeByte(int attribute)
        {
            Int32 value = GetAttributeInt32(attribute);
            // The default unchecked context keeps the low 8 bits, so 0x1FF becomes 0xFF.
            return (byte)value;
        }

        /// <summary>
        /// Gets the value of the specified byte attribute for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>A <see cref="Byte" /> representing the attribute state.</returns>
        public byte GetAttributeByte(NativeVisaAttribute attribute)
        {
            return GetAttributeByte((int)attribute);
        }

        /// <summary>
        /// Gets the value of the specified attribute as 16 bit integer for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>An <see cref="Int16" /> representing the attribute state.</returns>
        public Int16 GetAttributeInt16(int attribute)
        {
            Int32 value = GetAttributeInt32(attribute);

            // The low 16 bits are kept, so 0x00018000 becomes -32768.
            return (Int16)value;
        }

        /// <summary>
        /// Gets the value of the specified attribute as 16 bit integer for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>An <see cref="Int16" /> representing the attribute state.</returns>
        public Int16 GetAttributeInt16(NativeVisaAttribute attribute)
        {
            return GetAttributeInt16((int)attribute);
        }

        /// <summary>
        /// Gets the value of the specified attribute as 32 bit integer for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>An <see cref="Int32" /> representing the attribute state.</returns>
        public Int32 GetAttributeInt32(int attribute)
        {
            Int32 value;
            int retValue = NativeMethods.viGetAttribute(_session, attribute, out value);
            
            // The status is checked before returning, so a failed read never hands back the unset
            // out value.
            NativeErrorHandler.CheckAndThrow(retValue);
            return value;
        }

        /// <summary>
        /// Gets the value of the specified attribute as 32 bit integer for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>An <see cref="Int32" /> representing the attribute state.</returns>
        public Int32 GetAttributeInt32(NativeVisaAttribute attribute)
        {
            return GetAttributeInt32((int)attribute);
        }

        /// <summary>
        /// Gets the value of the specified attribute as 64 bit integer for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>An <see cref="Int64" /> representing the attribute state.</returns>
        /// <remarks>Many attributes use the C ViUInt32 or ViInt32 data type. Thus, attributes such as, VI_ATTR_USB_SERIAL_NUM, VI_ATTR_VXI_VME_MEMORY_SIZE, and VI_ATTR_OPC_TIMEOUT, are still using these same short data types in VISA 5.0.<br/> <b>Native wrappers translate them into C#, which does not have a 32 bit unsigned integer type. Thus these native dataTypes must be cast to long. </b></remarks>
        public Int64 GetAttributeInt64(int attribute)
        {
            return (UInt32)GetAttributeInt32(attribute);
        }

        /// <summary>
        /// Gets the value of the specified attribute as 64 bit integer for this resource.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        /// <returns>An <see cref="Int64" /> representing the attribute state.</returns>
        /// <remarks>Many attributes use the C ViUInt32 or ViInt32 data type. Thus, attributes such as, VI_ATTR_USB_SERIAL_NUM, VI_ATTR_VXI_VME_MEMORY_SIZE, and VI_ATTR_OPC_TIMEOUT, are still using these same short data types in VISA 5.0.<br/> <b>Native wrappers translate them into C#, which does not have a 32 bit unsigned integer types. Thus these native dataTypes must be cast to long. </b></remarks>
        public Int64 GetAttributeInt64(NativeVisaAttribute attribute)
        {
            return GetAttributeInt64((int)attribute);
        }

        /// <summary>
        /// Gets the value of the specified attribute.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        ///<returns>The <see cref="String" /> representation of attribute.</returns>
        public String GetAttributeString(int attribute)
        {
            // The attribute text has to fit the 1024-character buffer passed to the native call.
            var state = new StringBuilder(1024);
            int retValue = NativeMethods.viGetAttribute(_session, attribute, state);
            // The text is copied out before the status check, but it is returned only when the
            // check passes.
            string value = state.ToString();
            NativeErrorHandler.CheckAndThrow(retValue);
            return value;
        }

        /// <summary>
        /// Gets the value of the specified attribute.
        /// </summary>
        /// <param name="attribute">The identifier of the attribute whose value to get.</param>
        ///<returns>The <see cref="String" /> representation of attribute.</returns>
        public String GetAttributeString(NativeVisaAttribute attribute)
        {
            return GetAttributeString((int)attribute);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Once Dispose has run, the finalizer is suppressed because its path would add
            // nothing.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of the session.
        /// </summary>
        /// <param name="disposing">Indicates that the disposal is deterministic.</param>
        private void Dispose(bool disposing)
        {
            // Only a deterministic Dispose closes anything. From the finalizer, disposing is
            // false, cleanup starts true and the block is skipped, so viClose is never called on
            // that path. With disposing true, a zero _session also skips viClose.
            bool cleanup = !disposing;
            if (!cleanup)
            {
                cleanup = (_session == 0);
                if(!cleanup)
                NativeMethods.viClose(_session);
            }
        }
    }
}
