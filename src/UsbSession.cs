using Ivi.Visa;
using VelreFen.Visa.Internal;
using System;

namespace VelreFen.Visa
{
    /// <summary>
    /// Provides a session for working with a USB INSTR resource.
    /// </summary>
    public sealed class UsbSession : MessageBasedSession, IUsbSession
    {
        /// <summary>
        /// Returns a <see cref="String"/> that represents the current <see cref="Object"/>.
        /// </summary>
        /// <returns>A string that represents the attribute, function, or event class.</returns>
        public override string ToString()
        {
            // Same active-session test as the socket session: only a positive handle counts as
            // open.
            return Handle > 0
                       ? string.Format("VISA USB session \"{0}\", vi={1}", ResourceName, Handle)
                       : "VISA USB session (Inactive)";
        }


        public UsbSession(string resourceName, AccessModes mode, int timeoutMilliseconds, bool checkResourceType)
			: base(resourceName, mode, timeoutMilliseconds)
		{
			CheckResourceType(resourceName, checkResourceType, HardwareInterfaceType.Usb);
        }


        public UsbSession(string resourceName, AccessModes mode, int timeoutMilliseconds)
			: base(resourceName, mode, timeoutMilliseconds)
        {
			CheckResourceType(resourceName, false, HardwareInterfaceType.Usb);
        }


        public UsbSession(string resourceName)
            : base(resourceName, AccessModes.None, 3000)
        {
            CheckResourceType(resourceName, false, HardwareInterfaceType.Usb);
        }

        /// <summary>
        /// Installs a handler for Usb events. This API is not supported in RS-VISA
        /// </summary>
        public event EventHandler<UsbInterruptEventArgs> Interrupt
        {
            add
            {
                // Both accessors throw, so even subscribing with += fails with VisaException. No
                // interrupt is ever delivered through this event.
                throw new VisaException("RS-VISA does not support USB interrupts");
            }
            remove
            {
                throw new VisaException("RS-VISA does not support USB interrupts");
            }
        }
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute USB488 Compliance.
        /// If this attribute returns true, the device is manufacturer ID 0x164 with IEEE-488 subset USB Test and Measurement Class (USBTMC).
        /// Otherwise, the device does not have the specific manufacturer ID or does not comply with IEEE-488 USBTMC. The returned value
        /// might be VI_FALSE even if a specific manufacturer ID is 0x164.
        /// </summary>
        public bool Is4882Compliant
        {
            get { return GetAttributeBoolean(NativeVisaAttribute.Usb4882 ); }
        }
        /// <summary>
        /// Gets (retrieve) and set (modify) the attribute value.
        /// This attribute specifies the size in bytes of the interrupt-IN pipe. The
        ///interrupt size can be changed as long as the given value is not zero and is not less than
        ///a device-specific default interrupt size.
        /// </summary>
        public Int16 MaximumInterruptSize
        {
            get { return GetAttributeInt16(NativeVisaAttribute.UsbMaximumInterruptSize); }
            set { SetAttributeInt16(NativeVisaAttribute.UsbMaximumInterruptSize, value); }
        }
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the manufacturer ID of the USB device.
        /// </summary>
        public Int16 ManufacturerId
        {
            get { return GetAttributeInt16(NativeVisaAttribute.UsbManufacturerId); }
        }
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the manufacturer name of the USB device.
        /// </summary>
        public string ManufacturerName
        {
            get { return GetAttributeString(NativeVisaAttribute.UsbManufacturerName); }
        }
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the model code of the USB device.
        /// </summary>
        public Int16 ModelCode
        {
            get { return GetAttributeInt16(NativeVisaAttribute.UsbModelCode); }
        }
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the model name of the USB device.
        /// </summary>
        public string ModelName
        {
            get { return GetAttributeString(NativeVisaAttribute.UsbModelName); }
        }
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Gets for a given session the USB interface number from the device on to which the session is located.
        /// </summary>
        public Int16 UsbInterfaceNumber
        {
            get { return GetAttributeInt16(NativeVisaAttribute.UsbInterfaceNumber); }
        }
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the USB protocol used by this USB interface.
        /// </summary>
        public Int16 UsbProtocol
        {
            get { return GetAttributeInt16(NativeVisaAttribute.UsbProtocol); }
        }
        /// <summary>
        /// Gets (retrieve) the attribute value.
        /// Attribute that returns the serial number of the USB device.
        /// </summary>
        public string UsbSerialNumber
        {
            get { return GetAttributeString(NativeVisaAttribute.UsbSerialNumber); }
        }
        /// <summary>
        /// Performs a USB control pipe transfer from the device.
        /// </summary>
        /// <param name="requestType">Bit-map type value that specifies the USB request type. See USB documentation.</param>
        /// <param name="request">Specifies the USB request. See USB documentation.</param>
        /// <param name="value">Specifies the word-sized field that varies according to request.</param>
        /// <param name="index">Specifies the word-sized field that varies according to request. Typically index is used to specify an endpoint or interface number.</param>
        /// <param name="length">Indicates the maximum number of bytes to transfer.</param>
        /// <returns>The data returned from the USB device.</returns>
        public byte[] ControlIn(short requestType, short request, short value, short index, short length)
        {
            // length sizes the receive buffer and is the most the device may return. A negative
            // length makes the array allocation throw OverflowException.
            byte[] localBuffer = new byte[length];
            short retCount;
            int status =  NativeMethods.viUsbControlIn(Handle, requestType, request, value, index, length, localBuffer, out retCount);
            // The result is trimmed to the bytes actually transferred. With length 64 and an
            // 18-byte reply, an 18-byte array is returned.
            byte[] returnBuffer = new byte[retCount];
            Buffer.BlockCopy(localBuffer, 0, returnBuffer, 0, retCount);
            NativeErrorHandler.CheckAndThrow(status);
            return returnBuffer;
        }
        /// <summary>
        /// Performs a USB control pipe transfer to the device.
        /// </summary>
        /// <param name="requestType">Bit-map type value that specifies the USB request type. See USB documentation.</param>
        /// <param name="request">Specifies the USB request. See USB documentation.</param>
        /// <param name="value">Specifies the word-sized field that varies according to request.</param>
        /// <param name="index">Specifies the word-sized field that varies according to request. Typically index is used to specify an endpoint or interface number.</param>
        public void ControlOut(short requestType, short request, short value, short index)
        {
            // An empty payload sends a control-out request with a data length of zero through the
            // same native call.
            byte[] data = new byte[0];
            ControlOut(requestType, request, value, index, data);
        }
        /// <summary>
        /// Performs a USB control pipe transfer to the device.
        /// </summary>
        /// <param name="requestType">Bit-map type value that specifies the USB request type. See USB documentation.</param>
        /// <param name="request">Specifies the USB request. See USB documentation.</param>
        /// <param name="value">Specifies the word-sized field that varies according to request.</param>
        /// <param name="index">Specifies the word-sized field that varies according to request. Typically index is used to specify an endpoint or interface number.</param>
        /// <param name="data">Specifies the array of bytes to write.</param>
        public void ControlOut(short requestType, short request, short value, short index, byte[] data)
        {
            // A null array is rejected before the native call. An empty one is allowed and sends a
            // request with no data stage.
            if (data == null) throw new ArgumentNullException("data");
            // The data length goes to the driver as a 16-bit value, matching the wLength field of
            // a USB control request.
            int status = NativeMethods.viUsbControlOut(Handle, requestType, request, value, index, (short)data.Length, data);
            NativeErrorHandler.CheckAndThrow(status);
        }
        /// <summary>
        /// Sends GPIB remote-local commands to the USB session. This command is an extended call of viGpibControlREN.
        /// </summary>
        /// <param name="mode">Specifies the remote/local state to set for the device.</param>
        public void SendRemoteLocalCommand(RemoteLocalMode mode)
        {
            // The mode enum is passed to viGpibControlREN as its 16-bit value.
            int status = NativeMethods.viGpibControlREN(Handle, (short)mode);
            NativeErrorHandler.CheckAndThrow(status);
        }
    }
}
