using System;
using System.Collections.Generic;
using VelreFen.Visa.Internal;
using Ivi.Visa;

namespace VelreFen.Visa
{
    /// <summary>
    /// Resource manager session type. It manages a session to the VISA Resource Manager.
    /// </summary>
    public sealed class ResourceManager : IResourceManager
    {
        /// <summary>
        /// Native Resource Manager session. It is opened in the constructor and closed in Dispose,
        /// and every query and open below goes through it.
        /// </summary>
        private readonly NativeResourceManager _nativeRM;

        /// <summary>
        /// Gets the native instrument handle of this IVisaSession.
        /// </summary>
        public int SessionHandle => this._nativeRM.Handle;
        
        /// <summary>
        /// Returns the resource manager session handle.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // A handle above zero counts as an active session. Otherwise the fixed text is
            // returned and the attribute getters are not called.
            return SessionHandle > 0 ? $"VISA RM \"{ManufacturerName}\", Version \"{ImplementationVersion}\", RM={SessionHandle}" : "VISA RM (Inactive)";
        }

        #region Protected Methods

        /// <summary>
        /// Construct a InstrumentManager and establish a session to Resource Manager.
        /// </summary>
        public ResourceManager()
        {
            // Constructing opens the native session at once, so Find, Parse and Open need no
            // separate setup step.
            this._nativeRM=new Internal.NativeResourceManager();
        }

        /// <summary>
        /// The finalizer closes the native session when Dispose was never called. Dispose
        /// suppresses it so Close is not reached twice.
        /// </summary>
        ~ResourceManager()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Finds a list of resources matching the search expression.
        /// </summary>
        /// <param name="pattern">Search expression. It must confirm with 
        /// VISA Find Syntax. Two examples are "GPIB1::?*" or "?*INTFC".</param>
        /// <returns>A list of all resource strings that match the search expression.</returns>
        public IEnumerable<string> Find(string pattern)
        {
            // A null or empty pattern is rejected before any native call.
            if (string.IsNullOrEmpty(pattern))
            {
                throw new VisaException("Pattern is empty");
            }

            List<string> listOfResources;
            int listHandle;
            int numberOfLinesRead;
            // FindRsrc returns the first match itself plus the total count. The rest come one at a
            // time from FindNext on the same list handle.
            string firstResource = _nativeRM.FindRsrc(pattern, out listHandle, out numberOfLinesRead);

            listOfResources = new List<string>();
            // The count is known up front, so the list is sized once.
            listOfResources.Capacity = numberOfLinesRead;
            listOfResources.Add(firstResource);

            try
            {
                // This starts at 1 because the first match was already added above.
                for (int i = 1; i < numberOfLinesRead; ++i)
                {
                    string resource = _nativeRM.FindNext(listHandle);
                    listOfResources.Add(resource);
                }
            }
            finally
            {
                // The list handle is closed even when FindNext throws.
                _nativeRM.CloseListHandle(listHandle);
            }

            return listOfResources;
        }
        /// <summary>
        /// Returns a collection of all the resources currently connected to the system. 
        /// Also resource aliases are returned.
        /// </summary>
        /// <returns>Collection of resources currently connected to the system.</returns>
        /// <remarks>
        /// Calling <see cref="Find()"/> is the same as Find("?*"). 
        /// </remarks>
        public IEnumerable<string> Find()
        {
            return Find("?*");
        }

        /// <summary>
        /// Return all TCTPIP resources and LXI information. 
        /// </summary>
        /// <param name="pattern">Search expression.</param>
        /// <param name="vxi11">Enable VXI-11 resource discovery mechanism.</param>
        /// <param name="mDns">Enable mDNS resource discovery mechanism </param>
        /// <returns>Resource specifiers.</returns>
        public IEnumerable<ResourceElement> FindTcpIpResources(string pattern, bool vxi11, bool mDns)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                throw new VisaException("Pattern is empty");
            }

            // The discovery mode is set on the Resource Manager before the search so it applies to
            // it. It stays in effect for later searches.
            SetFindResourceMode(vxi11, mDns);
            int listHandle;
            int numberOfLines;
            string resourceInfo = _nativeRM.FindRsrc(pattern, out listHandle, out numberOfLines);
            // numberOfLines is only an upper bound. Entries skipped below leave the result
            // shorter.
            List<ResourceElement> elements=new List<ResourceElement>(numberOfLines);
            try
            {
                // Entries containing "::::" are dropped, the first one and the rest alike, and are
                // neither parsed nor queried for LXI data.
                if (!resourceInfo.Contains(@"::::"))
                {
                    ParseResult basicInfo = Parse(resourceInfo);
                    // LXI attributes are read on the list handle right after the entry is fetched and
                    // before the next FindNext, which keeps each element paired with its own details.
                    LxiElement lxiInfo = this.GetLxiResource(listHandle);
                    elements.Add(new ResourceElement(basicInfo, lxiInfo));
                }

                // This starts at 1 because FindRsrc already returned the first entry.
                for (int i = 1; i < numberOfLines; i++)
                {
                    resourceInfo= _nativeRM.FindNext(listHandle);	
                    if (resourceInfo.Contains("::::"))
                    {
                        continue;
                    }
                    ParseResult basicInfo = Parse(resourceInfo);
                    LxiElement lxiInfo = this.GetLxiResource(listHandle);
                    elements.Add(new ResourceElement(basicInfo, lxiInfo));
                }
            }
            finally
            {
                // The list handle is closed even when FindNext, Parse or the LXI query throws.
                _nativeRM.CloseListHandle(listHandle);
            }
            return elements;
        }

        /// <summary>
        /// This gathers the six LXI strings for the current list entry. LxiElement.IsValid on the
        /// result depends only on the manufacturer being non-empty.
        /// </summary>
        private LxiElement GetLxiResource(int listHandle)
        {
            string manufacturer;
            string model;
            string serialNumber;
            string version;
            string description;
            string hostName;
            _nativeRM.GetLxiResourceAttributes(listHandle, out manufacturer, out model, out serialNumber, out version, out description, out hostName);
            return new LxiElement(manufacturer, model, serialNumber, version, description, hostName);
        }

        /// <summary>
        /// Enable or disable VXI-11 and mDNS resource discovery mechanisms. 
        /// </summary>
        /// <param name="vxi11">Enable VXI-11 resource discovery mechanism.</param>
        /// <param name="mDns">Enable mDNS resource discovery mechanism </param>
        /// <remarks>
        /// Side effects: Enable or disable VXI-11 and mDNS resource discovery mechanisms.
        /// </remarks>
        public void SetFindResourceMode(bool vxi11, bool mDns)
        {
            _nativeRM.SetFindResourceMode(vxi11, mDns);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Get an 32 bit integer attribute vlaue of the session with Resource Manager.
        /// </summary>
        /// <param name="attribute">The attribute for which the state is to be retrieved.</param>
        /// <returns>The state of the attribute in the session with Resource Manager.</returns>
        internal int GetAttributeInt32(int attribute)
        {
            return _nativeRM.GetAttributeInt32(attribute);
        }

        internal short GetAttributeInt16(int attribute)
        {
            return _nativeRM.GetAttributeInt16(attribute);

        }

        internal short GetAttributeInt16(NativeVisaAttribute attribute)
        {
            return _nativeRM.GetAttributeInt16(attribute);

        }

        internal int GetAttributeInt32(NativeVisaAttribute attribute)
        {
            return _nativeRM.GetAttributeInt32(attribute);
      
        }

        internal string GetAttributeString(int attribute)
        {
            return _nativeRM.GetAttributeString(attribute);
        }

        /// <summary>
        /// Get a string attribute value with this session.
        /// </summary>
        /// <param name="attribute">The attribute for which the state is to be retrieved.</param>
        /// <returns>The state of the attribute in the session.</returns>
        internal string GetAttributeString(NativeVisaAttribute attribute)
        {
      
            return _nativeRM.GetAttributeString(attribute);
        }

        #endregion

        #region Public Attributes

        /// <summary>
        /// Gets the version of the library.
        /// </summary>
        public Version ImplementationVersion     => _nativeRM.ImplementationVersion;
        /// <summary>
        /// Gets the version of VISA specification to which the library complies.
        /// </summary>
        public Version SpecificationVersion => _nativeRM.SpecificationVersion;
        /// <summary>
        /// Gets the manufacturer ID.
        /// </summary>
        public short ManufacturerId => _nativeRM.ManufacturerId;
        /// <summary>
        /// Gets the manufacturer name
        /// </summary>
        public string ManufacturerName => _nativeRM.ManufacturerName;

        #endregion 
        #region Public Methods

        /// <summary>
        /// Opens a session to the specified resource with given parameters and returns a session. 
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <param name="accessModes">Specifies the mode by which the resource is to be accessed.</param>
        /// <param name="timeoutMilliseconds">Specifies the maximum time allowed before the interconnection's relative timeout expires.</param>
        /// <param name="openStatus">Status of the resource initialization attempt.</param>
        /// <returns>Session object of requested resource.</returns>
        public IVisaSession Open(string resourceName, AccessModes accessModes, int timeoutMilliseconds, out ResourceOpenStatus openStatus)
        {
            // An empty name is reported as ArgumentNullException too, not ArgumentException.
            if (string.IsNullOrEmpty(resourceName))
                throw new ArgumentNullException(nameof(resourceName));
            // Zero is accepted; only negative timeouts are rejected.
            if (timeoutMilliseconds < 0)
                throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds), timeoutMilliseconds, "Timeout value must be >= 0.");
            // Parse yields the expanded, unaliased name, so the RSIB test below sees the resolved
            // name rather than an alias the caller passed.
            ParseResult resource = this.Parse(resourceName);

            MessageBasedSession visaResource = null;

            HardwareInterfaceType interfaceType = resource.InterfaceType;
            string resourceClass = resource.ResourceClass;
            string unaliasedExpandedResourceName = resource.ExpandedUnaliasedName;

            switch (interfaceType)
            {
                // TCP and VXI share this branch. Only the INSTR and SOCKET classes create a
                // session; any other class leaves visaResource null and ends at the check below.
                case HardwareInterfaceType.Tcp:
                case HardwareInterfaceType.Vxi:
                    {
                        if (resourceClass == "INSTR")
                        {
                            // This is an ordinal prefix test on the resolved name, while the
                            // session constructors still receive the caller's original
                            // resourceName.
                            if (unaliasedExpandedResourceName.StartsWith("RSIB", StringComparison.Ordinal))
                            {
                                visaResource = new RsibSession(resourceName, accessModes, timeoutMilliseconds);
                            }
                            else
                            {
                                visaResource = new TcpipSession(resourceName, accessModes, timeoutMilliseconds);
                            }
                        }
                        else if (resourceClass == "SOCKET")
                        {
                            visaResource = new TcpipSocket(resourceName, accessModes, timeoutMilliseconds);
                        }

                        break;
                    }
                case HardwareInterfaceType.Usb:
                    {
                        visaResource = new UsbSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    }

                case HardwareInterfaceType.Serial:
                    {
                        visaResource = new SerialSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    }
                case HardwareInterfaceType.Gpib:
                    {
                        visaResource = new GpibSession(resourceName, accessModes, timeoutMilliseconds);
                        break;
                    }
                // A Custom interface is refused with its own message instead of reaching the
                // generic "not recognized" error.
                case HardwareInterfaceType.Custom: 
                    throw new VisaException(@"The resource """ + resourceName + @""" custom interface ");
                default:
                    // Raw interface types without a named case arrive here. Only
                    // RsNrpSession.DefinedInterfaceType (0x8100) opens a session.
                    int iface = (int)interfaceType;

                    if (iface == RsNrpSession.DefinedInterfaceType)
                    {
                        visaResource = new RsNrpSession(resourceName, accessModes, timeoutMilliseconds);
                    }

                    break;
            }
            // This is the single failure point for every interface and class combination not
            // handled above.
            if (visaResource == null)
            {
                throw new VisaException($"Contoso Visa.NET Resource Manager: The resource \"{resourceName}\" was not recognized");
            }

            // On return the status is always Success, because failures leave as exceptions.
            openStatus = ResourceOpenStatus.Success;
            return visaResource;
        }
        /// <summary>
        /// Opens a session to the specified resource with given parameters and returns a session.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <param name="accessModes">Specifies the mode by which the resource is to be accessed.</param>
        /// <param name="timeoutMilliseconds">Specifies the maximum time allowed before the interconnection's relative timeout expires.</param>
        /// <returns>Session object of requested resource.</returns>
        public IVisaSession Open(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
        {
            ResourceOpenStatus openStatus;
            return this.Open(resourceName, accessModes, timeoutMilliseconds, out openStatus);
        }
        /// <summary>
        /// Opens a session to the specified resource with default settings and returns a session.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <returns>Session object of requested resource.</returns>
        public IVisaSession Open(string resourceName)
        {
            //all other default parameters (accessmode...)
            return this.Open(resourceName, AccessModes.None, 2000);
        }
        /// <summary>
        /// Converts a string address to a structure describing the type of interface
        /// and the index of the resource.
        /// </summary>
        /// <param name="resourceName">Resource name (address).</param>
        /// <returns>Structure containing information about the resource.</returns>
        public ParseResult Parse(string resourceName)
        {
            // The same rule as Open applies: null or empty throws ArgumentNullException.
            if (string.IsNullOrEmpty(resourceName)) throw new ArgumentNullException(nameof(resourceName));
            ushort interfaceNumber;
            ushort interfaceType;
            string resourceClass;
            string expandedUnaliasedName;
            string aliasIfExists;
            this._nativeRM.ParseRsrcEx(resourceName, out interfaceType, out interfaceNumber, out resourceClass, out expandedUnaliasedName, out aliasIfExists);
            // The cast keeps any raw value, including ones HardwareInterfaceType does not name;
            // Open relies on that in its default branch.
            var interfaceTypeAsEnum = (HardwareInterfaceType)interfaceType;
            // The native interface number is unsigned 16-bit but stored as short, so values above
            // 32767 wrap, e.g. 40000 becomes -25536.
            return new ParseResult(resourceName, interfaceTypeAsEnum, (short)interfaceNumber, resourceClass, expandedUnaliasedName, aliasIfExists);
        }

        /// <summary>
        /// Frees resources associated with this session.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true); 
            GC.SuppressFinalize(this);
        }
        
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
            // Close runs on both the explicit Dispose path and the finalizer path. The native
            // session is missing when the constructor threw.
            this._nativeRM?.Close();
            // Unmanaged deallocation
        }

        #endregion
    }

    /// <summary>
    /// Holds all information about a VISA resource, particulary about an LXI instrument
    /// </summary>
    public class LxiElement
    {
        public string Manufacturer { get; private set; }
        
        public string Model { get; private set; }
        
        public string SerialNumber { get; private set; }
        
        public string Version { get; private set; }
        
        public string Description { get; private set; }

        public string HostName { get; private set; }

        #region Public Methods
        /// <summary>
        /// Returns the manufacturer, model and serial number of the measurement device.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The text choice follows IsValid, i.e. whether a manufacturer was reported.
            return IsValid() ? $"LXI instrument '{Manufacturer}' {Model} {SerialNumber} " : "No LXI instrument";
        }

        /// <summary>
        /// Set all fields with the handed over parameters.
        /// </summary>
        /// <param name="manufacturer">Name of the manufacturer.</param>
        /// <param name="model">Product name.</param>
        /// <param name="serialNumber">SN.</param>
        /// <param name="version">Version of device.</param>
        /// <param name="description">Brief description about the instrument.</param>
        /// <param name="hostName">Host name of the LXI instrument.</param>
        public LxiElement(string manufacturer, string model, string serialNumber, string version, 
            string description, string hostName)
        {
            this.Manufacturer = manufacturer;
            this.Model = model;
            this.SerialNumber = serialNumber;
            this.Version = version;
            this.Description = description;
            this.HostName = hostName;
        }
        /// <summary>
        /// Returns if the instrument was not detected.
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            // Only Manufacturer decides validity; the other five fields are not checked.
            return !string.IsNullOrEmpty(Manufacturer);
        }
        #endregion
    }

    /// <summary>
    /// Represents a found instrument deivce, including VISA and LXI information.
    /// </summary>
    public class ResourceElement : ParseResult
    {
        public LxiElement LxiInfo { get; private set; }
        #region Public Methods
        /// <summary>
        /// Inherits all informations from the handed parseResult.
        /// </summary>
        public ResourceElement(ParseResult basicInfo, LxiElement lxiInfo) : base(basicInfo.OriginalResourceName, basicInfo.InterfaceType, (short)basicInfo.InterfaceNumber, basicInfo.ResourceClass, basicInfo.ExpandedUnaliasedName, basicInfo.AliasIfExists)
        {
            // ToString dereferences LxiInfo, so it has to be non-null. FindTcpIpResources always
            // supplies one.
            this.LxiInfo = lxiInfo;
        }

        public override string ToString()
        {
            // An entry with no manufacturer falls back to the plain VISA description.
            if (LxiInfo.IsValid())
            {
                return $"LXI instrument '{OriginalResourceName}' {LxiInfo.Manufacturer} {LxiInfo.Model} {this.LxiInfo.SerialNumber}";
            }
            else
            {
                return $"VISA instrument '{OriginalResourceName}'";
            }
        }
        #endregion
    }
}
