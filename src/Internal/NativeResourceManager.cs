namespace VelreFen.Visa.Internal
{
    using System;
    using System.Text;
    using Ivi.Visa;

    /// <summary>
    /// Owns one native resource-manager handle. Handle is 0 once closed, and both Dispose and the
    /// finalizer release the handle through Close.
    /// </summary>
    internal class NativeResourceManager : IDisposable
    {
        public int Handle { get; private set; }

        public override string ToString()
        {
            return Handle > 0 ?
                string.Format("Native VISA RM \"{0}\", Version \"{1}\", RM={2}", ManufacturerName, ImplementationVersion, Handle) :
                "Native VISA RM (Inactive)";
        }

        public NativeResourceManager()
        {
            int rmHandle;
            // Handle is stored before the status check, so if CheckAndThrow throws, whatever
            // handle the native call wrote is still released by Close or the finalizer.
            int retVal = NativeMethods.viOpenDefaultRM(out rmHandle);
            this.Handle = rmHandle;
            NativeErrorHandler.CheckAndThrow(retVal);
        }

        ~NativeResourceManager()
        {
            Dispose(false);
        }

        public void Close()
        {
            if (this.Handle != 0)
            {
                NativeMethods.viClose(this.Handle);
                // Zeroing the handle makes repeated Close, Dispose or finalizer calls skip
                // viClose.
                this.Handle = 0;
            }
            else
            {
                // This resource is already closed
            }
        }

        public int GetAttributeInt32(int attribute)
        {
            int attributeState;
            int retVal = NativeMethods.viGetAttribute(Handle, attribute, out attributeState);
            NativeErrorHandler.CheckAndThrow(retVal);
            return attributeState;
        }

        public short GetAttributeInt16(int attribute)
        {
            // The cast keeps only the low 16 bits of the 32-bit attribute value.
            return (short)this.GetAttributeInt32(attribute);
        }

        public short GetAttributeInt16(NativeVisaAttribute attribute)
        {
            return this.GetAttributeInt16((int)attribute);
        }

        public int GetAttributeInt32(NativeVisaAttribute attribute)
        {
            return this.GetAttributeInt32((int)attribute);
        }

        public string GetAttributeString(int attribute)
        {
            // The native side writes without a length, so 4096 characters is the longest value
            // this read can take. The text is taken before CheckAndThrow, which throws on a
            // failing status.
            StringBuilder attributeValue = new StringBuilder(4096);
            int retVal = NativeMethods.viGetAttribute(Handle, attribute, attributeValue);
            string resultStr = attributeValue.ToString();
            NativeErrorHandler.CheckAndThrow(retVal);
            return resultStr;
        }

        /// <summary>
        /// The underlying type is uint because IDs with the top bit set do not fit in int. Per the
        /// comments, IDs starting with 0x8 hold strings and the others hold numbers. Casting to int
        /// keeps the bit pattern.
        /// </summary>
        protected enum RsFindResourceAttribute : uint
        {
            Unknown = 0x0000,

            Timeout = 0xFAF0001,        /**< Value type is number "Timeout value for the TCP/IP multicast search [ms]" */
            Mode = 0xFAF0002,           /**< Value type is number "TcpIpFindResourceModes": Bit ViConfig = 1: Also search for resources added in the VISA connections dialog. Bit ViVxi11 = 2: Also search for VXI-11 instruments (no mDNS available). Bit ViMdns = 4: Use mDNS (experimental). */
            
            LxiManufacturer = 0x8FAF0003, /**< Value type is string "Manufacturer name of the discovered instrument" */
            LxiModel = 0x8FAF0004,      /**< Value type is string "Instrument model of the discovered instrument" */
            LxiSerial = 0x8FAF0005,     /**< Value type is string "Serial number of the instrument" */
            LxiVersion = 0x8FAF0006,    /**< Value type is string "Version of the instrument" */
            LxiDescription = 0x8FAF0007, /**< Value type is string "Equals Manufacturer_Name + Instrument_Model + _ + LxiSerial" so that the description looks similar to the vxi11 resource name.  */
            LxiHostName = 0x8FAF0008,   /**< Value type is string "Host name of TcpIp instrument" */
        }

        [Flags]
        protected enum TcpIpFindResourceModes : int
        {
            None = 0,
            ViConfig = 1,
            ViVxi11 = 2,
            ViMdns = 4,
        }

        public Version ImplementationVersion
        {
            get
            {
                int visaVersion = this.GetAttributeInt32((NativeVisaAttribute)0x3FFF0003);

                // Worked example: 0x00500800 gives major (0x00500000 >> 20) = 5, minor (0x0800 >>
                // 8) = 8 and patch 0, so 5.8.0. Bits 16-19 fall outside every field.
                int v_major = (visaVersion & 0x0FFF0000) >> 20;
                int v_minor = (visaVersion & 0xFFF0) >> 8;
                int v_cviVisaPatchLevel = visaVersion & 0xFF;

                return new Version(v_major, v_minor, v_cviVisaPatchLevel);
            }
        }

        public Version SpecificationVersion
        {
            get
            {
                return new Version(5, 8);
            }
        }

        public Int16 ManufacturerId
        {
            get
            {
                return this.GetAttributeInt16((NativeVisaAttribute)0x3FFF0175);
            }
        }

        public string ManufacturerName
        {
            get
            {
                // The ID is above Int32.MaxValue, so unchecked is needed to keep the bit pattern
                // when the constant is cast.
                return this.GetAttributeString(unchecked((NativeVisaAttribute)0xBFFF0174));
            }
        }

        public void SetFindResourceMode(bool vxi11, bool mDns)
        {
            // ViConfig is always included. For example, vxi11 true and mDns false gives 1 | 2 = 3.
            TcpIpFindResourceModes mode = TcpIpFindResourceModes.ViConfig;

            mode |= (vxi11) ? TcpIpFindResourceModes.ViVxi11 : TcpIpFindResourceModes.None;
            mode |= (mDns) ? TcpIpFindResourceModes.ViMdns : TcpIpFindResourceModes.None;

            this.SetAttributeInt32((int)RsFindResourceAttribute.Mode, (int)mode);
        }

        public bool GetLxiResourceAttributes(int listHandle, out string manufacturer, out string model, out string serialNumber, out string version, out string description, out string hostName)
        {
            manufacturer = GetFindListAttributeString(listHandle, RsFindResourceAttribute.LxiManufacturer);

            // An empty manufacturer marks an entry without LXI data. Every out value is then
            // empty, false is returned and no further attribute is queried.
            if (String.IsNullOrEmpty(manufacturer))
            {
                model = "";
                serialNumber = "";
                version = "";
                description = "";
                hostName = "";
                return false;
            }

            model = GetFindListAttributeString(listHandle, RsFindResourceAttribute.LxiModel);
            serialNumber = GetFindListAttributeString(listHandle, RsFindResourceAttribute.LxiSerial);
            version = GetFindListAttributeString(listHandle, RsFindResourceAttribute.LxiVersion);
            description = GetFindListAttributeString(listHandle, RsFindResourceAttribute.LxiDescription);
            hostName = GetFindListAttributeString(listHandle, RsFindResourceAttribute.LxiHostName);
            return true;
        }

        /// <summary>
        /// Finds matching resources
        /// </summary>
        /// <param name="pattern">A regular expression.</param>
        /// <param name="listHandle">List handle used to find subsequent instruments by calling viFindNext()</param>
        /// <param name="count">Number of resources found</param>
        /// <returns></returns>
        public string FindRsrc(string pattern, out int listHandle, out int count)
        {
            StringBuilder instrDescriptor = new StringBuilder(1024);
            // listHandle must be released with CloseListHandle. The first match is returned here,
            // so FindNext reads the remaining count - 1 entries.
            int retVal = NativeMethods.viFindRsrc(Handle, pattern, out listHandle, out count, instrDescriptor);
            NativeErrorHandler.CheckAndThrow(retVal);
            return instrDescriptor.ToString();
        }

        /// <summary>
        /// Returns the next element in a list of all found devices.
        /// </summary>
        /// <param name="listHandle">List handle that has been previously filled by FindRsrc()</param>
        /// <returns>Visa resource string (IP address, hostname, etcc.)</returns>
        public string FindNext(int listHandle)
        {
            StringBuilder instrDescriptor = new StringBuilder(1024);
            int retVal = NativeMethods.viFindNext(listHandle, instrDescriptor);
            NativeErrorHandler.CheckAndThrow(retVal);
            return instrDescriptor.ToString();
        }

        public void CloseListHandle(int listHandle)
        {
            NativeMethods.viClose(listHandle);
        }

        public int TcpIpSearchTimeout
        {
            get
            {
                // The value is in milliseconds and applies to the TCP/IP multicast search.
                return this.GetAttributeInt32((int)RsFindResourceAttribute.Timeout);
            }
            set
            {
                this.SetAttributeInt32((int)RsFindResourceAttribute.Timeout, value);
            }
        }

        public void SetAttributeInt32(int attribute, int value)
        {
            int retVal = NativeMethods.viSetAttribute(Handle, attribute, value);
            NativeErrorHandler.CheckAndThrow(retVal);
        }

        public void SetAttributeInt32(NativeVisaAttribute attribute, int value)
        {
            this.SetAttributeInt32((int)attribute, value);
        }

        public void ParseRsrcEx(string resourceName, out ushort intfType, out ushort intfNumber, out string resourceClass,
                                out string expandedUnaliasedName, out string aliasIfExists)
        {
            // Out values are preset so they hold zero or empty strings when the parse fails and
            // CheckAndThrow throws.
            intfType = 0;
            intfNumber = 0;
            resourceClass = "";
            expandedUnaliasedName = "";
            aliasIfExists = "";
            StringBuilder verifiedResourceClass = new StringBuilder(256);
            StringBuilder expandedName = new StringBuilder(256);
            StringBuilder alias = new StringBuilder(256);

            int retVal = NativeMethods.viParseRsrcEx(Handle, resourceName, out intfType, out intfNumber,
                                                     verifiedResourceClass, expandedName, alias);
            // A non-negative status counts as success here, so the strings are copied for warnings
            // as well as for zero.
            if (retVal >= 0)
            {
                resourceClass = verifiedResourceClass.ToString();
                expandedUnaliasedName = expandedName.ToString();
                aliasIfExists = alias.ToString();
            }

            NativeErrorHandler.CheckAndThrow(retVal);
        }

        public string GetAttributeString(NativeVisaAttribute attribute)
        {
            return this.GetAttributeString((int)attribute);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }

            // Close runs on both paths, so a manager that is never disposed still has its native
            // handle released by the finalizer.
            Close();
        }

        #endregion

        #region Find list attribute helpers

        private string GetFindListAttributeString(int session, RsFindResourceAttribute attribute)
        {
            return GetSessionAttributeString(session, (int)attribute);
        }

        private string GetSessionAttributeString(int session, int attribute)
        {
            // Accepts any session handle, including a find-list handle, which is how the LXI
            // attributes of a list entry are read.
            StringBuilder attributeValue = new StringBuilder(1024);
            int retVal = NativeMethods.viGetAttribute(session, attribute, attributeValue);
            string result = attributeValue.ToString();
            NativeErrorHandler.CheckAndThrow(retVal);
            return result;
        }

        #endregion
    }
}
