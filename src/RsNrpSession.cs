using System;
using Ivi.Visa;

namespace VelreFen.Visa
{
    /// <summary>
    /// Represents the VISA RSNRP session to the Vxi resource and defines the operations that you can perfom on it.
    /// </summary>
    public sealed class RsNrpSession : MessageBasedSession
    {
        /// <summary>
        /// Open in ResourceManager compares the parsed interface type to this value to choose this
        /// session type.
        /// </summary>
        public const int DefinedInterfaceType = 0x8100;
        private const int RsAttrRsnrpVer = 0x3FFC0004;
        #region Methods
        /// <summary>
        /// Returns the session handle and some status info.
        /// </summary>
        /// <returns>The session handle.</returns>
        public override string ToString()
        {
            // A handle above zero counts as an open session.
            return Handle > 0 ? $"VISA RSNRP session \"{ResourceName}\", vi={Handle}" : "VISA RSNRP session (Inactive)";
        }

        /// <summary>
        /// Constructs a new instance of RsNrpSession.
        /// </summary>
        /// <param name="resourceName">Resource's address.</param>
        /// <param name="mode">The mode by which the resource is to be accessed.</param>
        /// <param name="timeoutMilliseconds">Specifies the maximum time allowed before the interconnection's relative timeout expires.</param>
        /// <param name="checkResourceType">Checks if the resource is a resource with the defined interface type.</param>
        public RsNrpSession(string resourceName, AccessModes mode, int timeoutMilliseconds, bool checkResourceType) :
            base(resourceName, mode, timeoutMilliseconds)
        {
            // The base constructor opens the session first, so the helper's attribute writes go to
            // an already open handle.
            this._RsNrpSessionHelper(resourceName, checkResourceType);
        }

        /// <summary>
        /// Constructs a new instance of RsNrpSession.
        /// </summary>
        /// <param name="resourceName">Resource's address.</param>
        /// <param name="mode">The mode by which the resource is to be accessed.</param>
        /// <param name="timeoutMilliseconds">Specifies the maximum time allowed before the interconnection's relative timeout expires.</param>
        public RsNrpSession(string resourceName, AccessModes mode, int timeoutMilliseconds) :
            base(resourceName, mode, timeoutMilliseconds)
        {
            this._RsNrpSessionHelper(resourceName, false);
        }

        /// <summary>
        /// Constructs a new instance of RsNrpSession.
        /// </summary>
        /// <param name="resourceName">Resource's address.</param>
        public RsNrpSession(string resourceName) :
            base(resourceName, AccessModes.None, 3000)
        {
            this._RsNrpSessionHelper(resourceName, false);
        }

        /// <summary>
        /// Called from the constructor.
        /// </summary>
        /// <param name="resourceName">Resource's address.</param>
        /// <param name="checkResourceType">Checks if the resource is a resource with the defined interface type.</param>
        private void _RsNrpSessionHelper(string resourceName, bool checkResourceType)
        {
            // The expected type passed here is Custom, not DefinedInterfaceType.
            this.CheckResourceType(resourceName, checkResourceType, HardwareInterfaceType.Custom);
            // Every constructor sets the read buffer and the termination character (10, line
            // feed).
            this.ReadBufferSize = 16124;
            this.TerminationCharacter = 10;
        }
        #endregion Methods

        #region Properties

        /// <summary>
        /// Attribute: Manufacturer's Identification number of the VXI instrument.
        /// </summary>
        public short ManufacturerId => GetAttributeInt16(NativeVisaAttribute.ManfId);

        /// <summary>
        /// Attribute: Gets the manufacturer name.
        /// </summary>
        /// <returns>Read-only. Instrument manufacturer name.</returns>
        public string ManufacturerName => GetAttributeString(NativeVisaAttribute.ManfName);

        /// <summary>
        /// Attribute: Model code for the device.
        /// </summary>
        public short ModelCode => GetAttributeInt16(NativeVisaAttribute.ModelCode);
        
        /// <summary>
        /// Attribute: Gets the model name.   
        /// </summary>
        /// <returns>Read-only. Instrument model name.</returns>
        public string ModelName => GetAttributeString(NativeVisaAttribute.ModelName);
        
        /// <summary>
        /// The USB serial number of this device.
        /// </summary>
        public string UsbSerialNumber => GetAttributeString(NativeVisaAttribute.UsbSerialNum);

        /// <summary>
        /// Retrieve 32-bit integer attribute that identifies the revision of this RsNrpSession.
        /// This attribute is read-only.
        /// </summary>
        public Version RsNrpImplVersion
        {
            get
            {
                // The packing is major in bits 20–27, minor in bits 8–19 and number in bits 0–7,
                // with bits 28–31 ignored. E.g. 0x00301205 gives 3.18.5.
                int ver = this.GetAttributeInt32(RsAttrRsnrpVer);
                int major = (ver & 0x0FF00000) >> 20;
                int minor = (ver & 0x000FFF00) >> 8;
                int number = (ver & 0x0000000FF);
                return new Version(major, minor, number);
            }
        }
        #endregion Properties
    }
}
