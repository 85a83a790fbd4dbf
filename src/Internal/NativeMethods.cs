/*
 * Declares platform-invoke bindings to the native VISA library named by VisaDllName. Each binding
 * is resolved by export ordinal rather than by function name, so the C# method names do not decide
 * which native function is bound. Resource managers, sessions and find lists are all plain int
 * handles, and every import returns the native status as an int; the callers in this program pass
 * that status to NativeErrorHandler.CheckAndThrow. Text goes in as ANSI strings and comes back
 * through StringBuilder buffers that the caller sizes beforehand. Several native functions are
 * declared more than once under the same ordinal, so one function can be called with different
 * argument marshaling.
 */
namespace VelreFen.Visa.Internal
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Entry points of the native VISA library, for documentation see VISA Specification Section 3.5.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Every import below binds to this one library by ordinal, so they only match the intended
        /// functions in a library whose ordinal table has these numbers. Changing this name
        /// retargets all of the entries at once.
        /// </summary>
        private const string VisaDllName = "RallaVan32.dll";

        #region VISA Resource Manager Operations

        /// <summary>
        /// Opens a resource-manager session and writes its handle to rmSession.
        /// NativeResourceManager stores that handle before it checks the status, and later releases
        /// it with viClose.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#141", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viOpenDefaultRM(out int rmSession);

        [DllImport(VisaDllName, EntryPoint = "#128", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viGetDefaultRM(out int rmSession);

        /// <summary>
        /// Starts a search. vi receives a find-list handle, retCount the number of matches and desc
        /// the first match, so desc needs capacity for one full descriptor; NativeResourceManager
        /// gives it 1024 characters.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#129", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viFindRsrc(int rmSession, string expr, out int vi, out int retCount, StringBuilder desc);

        /// <summary>
        /// The callers in this program pass the find-list handle from viFindRsrc here, not the
        /// resource-manager handle. Each call writes the next descriptor into desc, and the list is
        /// released with viClose.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#130", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viFindNext(int rmSession, StringBuilder desc);

        /// <summary>
        /// Both out values are 16-bit, matching the width of the native interface type and number.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#146", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viParseRsrc(int rmSession, string desc, out UInt16 intfType, out UInt16 intfNum);

        /// <summary>
        /// The three StringBuilders are output buffers. NativeResourceManager allocates 256
        /// characters for each and reads them only when the status is not negative.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#147", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viParseRsrcEx(int rmSession, string desc, out UInt16 intfType, out UInt16 intfNum,
                                               StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists);
            
        #endregion

        #region Resource Template Operations

        /// <summary>
        /// Opens a session on resourceName through the resource manager. The new handle arrives in
        /// vi and must later be passed to viClose.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#131", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viOpen(int rmSession, string resourceName, int mode, int timeout, out int vi);

        /// <summary>
        /// The same call closes every handle kind used here: resource managers, sessions and find
        /// lists.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#132", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viClose(int session);

        #endregion

        #region Attribute-Related Operations

        // NOTE: In this native API, "attr" is of type ViAttr which is an ENUM (int32),
        // but all functions that deal with attributes refer to this as ViUInt32,
        // so there is no point in having an overload with an enum attribute.

        [DllImport(VisaDllName, EntryPoint = "#133", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viGetAttribute(int vi, int attrName, out byte attrValue);

        /// <summary>
        /// All viGetAttribute overloads share one ordinal. The out type chosen decides how many
        /// bytes the marshaler reserves for the native write, so it must match the size of the
        /// attribute's value.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#133", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viGetAttribute(int vi, int attrName, out UInt16 attrValue);

        /// <summary>
        /// NativeResourceManager reads 16-bit attributes through this 32-bit overload and then
        /// truncates the result to short.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#133", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viGetAttribute(int vi, int attrName, out Int32 attrValue);

        /// <summary>
        /// The StringBuilder is an output buffer whose capacity must cover the longest string the
        /// attribute can return; the callers here allocate 1024 or 4096 characters.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#133", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viGetAttribute(int vi, int attrName, StringBuilder attrValue);

        /// <summary>
        /// The setter overloads share one ordinal. The numeric ones pass the value itself rather
        /// than a pointer to it.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#134", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viSetAttribute(int vi, int attrName, byte attrValue);

        [DllImport(VisaDllName, EntryPoint = "#134", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viSetAttribute(int vi, int attrName, short attrValue);

        /// <summary>
        /// NativeResourceManager uses this overload for its 32-bit attributes, including the TCP/IP
        /// search timeout and the find-mode flags.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#134", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viSetAttribute(int vi, int attrName, int attrValue);

        /// <summary>
        /// Here a pointer to the ANSI text of attrValue is passed in place of a numeric value.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#134", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viSetAttribute(int vi, int attrName, StringBuilder attrValue);
            
        #endregion

        #region Basic I/O Operations

        /// <summary>
        /// Reads up to count bytes from the session into the named file; retCount reports how many
        /// were actually transferred.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#219", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viReadToFile(int vi, string filename, int count, out int retCount);

        /// <summary>
        /// Sends up to count bytes from the named file to the session; retCount reports how many
        /// went out.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#218", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viWriteFromFile(int vi, string filename, int count, out int retCount);

        #endregion

        #region Formatted and Buffered I/O Operations

        [DllImport(VisaDllName, EntryPoint = "#260", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viClear(int vi);

        /// <summary>
        /// count must not exceed the buffer's capacity. The result is decoded as ANSI text and ends
        /// at the first zero byte, so binary data needs the byte-pointer overload.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#256", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viRead(int vi, StringBuilder buffer, int count, out int retCount);

        /// <summary>
        /// Managed wrapper for raw binary reads. It passes a pointer into buffer to the byte*
        /// overload of viRead, so the received bytes land unchanged in the array.
        /// </summary>
        public static unsafe int viUnsafeRead(int vi, byte[] buffer, int count, out int retCount)
        {
            // fixed pins the array so the garbage collector cannot move it while the native call
            // writes into it. For a null or empty array the pointer is null.
            fixed (byte* bufPtr = buffer)
            {
                // count is passed on without comparison to buffer.Length, so the caller must keep
                // it at most that length. The viRead status is returned unchanged.
                return viRead(vi, bufPtr, count, out retCount);
            }
        }
        
        #endregion

        #region Memory I/O Operations
            
        /// <summary>
        /// Allocates memSize bytes of device memory. offset receives the location, and that same
        /// value is what viMemFree takes back.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#291", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viMemAlloc(int vi, int memSize, out int offset);

        [DllImport(VisaDllName, EntryPoint = "#292", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viMemFree(int vi, int offset);
            
        #endregion

        #region Interface-Specific Operations

        #region GPIB Only Operations

        /// <summary>
        /// RsibSession and TcpipSession call this with a RemoteLocalMode value cast to Int16 as
        /// mode.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#208", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viGpibControlREN(int vi, Int16 mode);

        #endregion
        
        #endregion

        #region Other Operations

        /// <summary>
        /// Writes the text for status into desc, which the caller must allocate with enough
        /// capacity.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#142", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viStatusDesc(int vi, int status, StringBuilder desc);
            
        #endregion

        #region Event Operations

        /// <summary>
        /// Specifies a Universal Resource Identifier (URI) that describes the user handler.
        /// </summary>
        /// <param name="vi">Unique logical identifier to a session.</param>
        /// <param name="eventType">Logical event identifier.</param>
        /// <param name="mechanism">Specifies the event notification mechanism.</param>
        /// <param name="context">A user-specified value that is retained by VISA.</param>
        /// <returns>Returns VI_SUCCESS indicating the event notification was successfully enabled.</returns>
        [DllImport(VisaDllName, EntryPoint = "#135", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viEnableEvent(int vi, ViEventType eventType, short mechanism, int context);

        /// <summary>
        /// Disables notification of the specified event type(s) via the specified mechanism(s).
        /// </summary>
        /// <param name="vi">Unique logical identifier to a session.</param>
        /// <param name="eventType">Logical event identifier.</param>
        /// <param name="mechanism">Specifies event handling mechanisms to be disabled.</param>
        /// <returns>Returns VI_SUCCESS indicating the event notification was successfully disabled.</returns>
        [DllImport(VisaDllName, EntryPoint = "#136", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viDisableEvent(int vi, ViEventType eventType, short mechanism);

        /// <summary>
        /// Discards event occurrences for specified event types and mechanisms in a session.
        /// </summary>
        /// <param name="vi">Unique logical identifier to a session</param>
        /// <param name="eventType">Logical-event identifier.</param>
        /// <param name="mechanism">Specifies event handling mechanisms to be discarded.</param>
        /// <returns>Returns VI_SUCCESS indicating the event queue was successfully discarded.</returns>
        [DllImport(VisaDllName, EntryPoint = "#137", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viDiscardEvents(int vi, ViEventType eventType, short mechanism);

        /// <summary>
        /// Waits up to timeout for an event of inEventType. The type that occurred and its context
        /// handle come back in the two out parameters.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#138", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viWaitOnEvent(int vi, ViEventType inEventType, int timeout, out ViEventType outEventType, out int outEventContext);

        /// <summary>
        /// Same ordinal as the overload above, but the context is passed as a raw pointer, so a
        /// caller can pass IntPtr.Zero instead of receiving a context.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#138", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viWaitOnEvent(int vi, ViEventType inEventType, int timeout, out ViEventType outEventType, IntPtr ptr);

        /// <summary>
        /// Callback signature for viInstallHandler. The runtime builds a native function pointer
        /// from the delegate, and that pointer stays valid only while the delegate is reachable, so
        /// the caller must hold a reference until viUninstallHandler.
        /// </summary>
        public delegate int ViEventHandler(int vi, ViEventType inEventType, int inContext, int inUserHandle);

        /// <summary>
        /// inUserHandle is handed back to the handler as its last argument on each invocation.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#139", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viInstallHandler(int vi, ViEventType inEventType, ViEventHandler inHandler, int inUserHandle);

        /// <summary>
        /// The delegate and user handle passed here should be the same ones given to
        /// viInstallHandler, so the native side can identify which installation to remove.
        /// </summary>
        [DllImport(VisaDllName, EntryPoint = "#140", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int viUninstallHandler(int vi, ViEventType inEventType, ViEventHandler inHandler, int inUserHandle);
		#endregion

		//VI_FUNC viRead(ViSession vi, ViPBuf buf, ViUInt32 cnt, ViPUInt32 retCnt);
		[DllImport(VisaDllName, EntryPoint = "#256", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern unsafe int viRead(int vi, byte* buffer, int count, out int retCount);

		//VI_FUNC viWrite(ViSession vi, ViBuf buf, ViUInt32 cnt, ViPUInt32 retCnt);
		[DllImport(VisaDllName, EntryPoint = "#257", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viWrite(int vi, byte[] buffer, int count, out int retCount);

		/// <summary>
		/// Pointer overload for writing from unmanaged or already pinned memory; the caller must
		/// keep that memory fixed for the whole call.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#257", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static unsafe extern int viWrite(int vi, byte* buffer, int count, out int retCount);

		/// <summary>
		/// The string is converted to ANSI before the call, and count is a byte count of the
		/// converted text.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#257", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viWrite(int vi, string buffer, int count, out int retCount);

		//VI_FUNC viReadAsync(ViSession vi, ViPBuf buf, ViUInt32 cnt, ViPJobId jobId); (5.4)
		[DllImport(VisaDllName, EntryPoint = "#277", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viReadAsync(int vi, IntPtr pUnmanagedBuffer, int count, out int jobId);

		//VI_FUNC viWriteAsync(ViSession vi, ViBuf buf, ViUInt32 cnt, ViPJobId jobId); (5.4)
		[DllImport(VisaDllName, EntryPoint = "#278", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viWriteAsync(int vi, IntPtr buffer, int count, out int jobId);


		#region GPIB Only Operations

		/// <summary>
		/// Drives the ATN line as selected by mode.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#210", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viGpibControlATN(int vi, Int16 mode);

		/// <summary>
		/// Sends an interface clear on the bus of session vi.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#211", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viGpibSendIFC(int vi);

		/// <summary>
		/// Sends count bytes of buffer as GPIB command bytes; retCount reports how many were sent.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#212", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viGpibCommand(int vi, string buffer, int count, out int retCount);

		/// <summary>
		/// Passes controller role to the device at the given primary and secondary address.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#213", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viGpibPassControl(int vi, Int16 primAddr, Int16 secAddr);

		#endregion

		#region USBTMC Only Operations

		/// <summary>
		/// Reads the device's status byte into status.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#259", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viReadSTB(int vi, out Int16 status);

		/// <summary>
		/// The five Int16 values make up the USB control request setup, and buffer holds the
		/// wLength bytes to send.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#293", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viUsbControlOut(int vi, Int16 bmRequestType, Int16 bRequest, Int16 wValue, Int16 wIndex, Int16 wLength, byte[] buffer);

		/// <summary>
		/// buffer must hold at least wLength bytes; retCnt reports how many were received.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#294", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viUsbControlIn(int vi, Int16 bmRequestType, Int16 bRequest, Int16 wValue, Int16 wIndex, Int16 wLength, byte[] buffer, out Int16 retCnt);
		#endregion

		#region Vxi Only Operations

		/// <summary>
		/// Sends devCmd with the given mode and returns the device's answer in devResponse.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#209", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viVxiCommandQuery(int vi, Int16 mode, Int32 devCmd, out Int32 devResponse);

		[DllImport(VisaDllName, EntryPoint = "#214", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viAssertUtilSignal(int vi, Int16 line);

		/// <summary>
		/// Asserts an interrupt signal, with statusID as the value sent alongside it.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#215", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viAssertIntrSignal(int vi, Int16 mode, Int32 statusID);
        #endregion

		#region PXI Only Operations

		/// <summary>
		/// Routes trigger line trigSrc to trigDest; viUnmapTrigger takes the same pair back.
		/// </summary>
		[DllImport(VisaDllName, EntryPoint = "#216", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viMapTrigger(int vi, Int16 trigSrc, Int16 trigDest, Int16 mode);

		[DllImport(VisaDllName, EntryPoint = "#217", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viUnmapTrigger(int vi, Int16 trigSrc, Int16 trigDest);
		#endregion

		//VI_FUNC viAssertTrigger(ViSession vi, ViUInt16 protocol);
		[DllImport(VisaDllName, EntryPoint = "#258", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viAssertTrigger(int vi, short protocol);

		//VI_FUNC viSetBuf(ViSession vi, ViUInt16 mask, ViUInt32 size);
		[DllImport(VisaDllName, EntryPoint = "#267", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viSetBuf(int vi, Int16 mask, Int32 size);

		//VI_FUNC viFlush(ViSession vi, ViUInt16 mask);
		[DllImport(VisaDllName, EntryPoint = "#268", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viFlush(int vi, Int16 mask);

		//VI_FUNC viLock(ViSession vi, ViAccessMode lockType, ViUInt32 timeout, ViKeyId requestedKey, ViPChar accessKey);
		[DllImport(VisaDllName, EntryPoint = "#144", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viLock(int vi, int lockType, int timeout, string requestedKey, StringBuilder accessKey);

		//VI_FUNC viUnlock(ViSession vi);
		[DllImport(VisaDllName, EntryPoint = "#145", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viUnlock(int vi);

		//VI_FUNC viTerminate(ViSession vi, ViUInt16 degree, ViJobId jobId);
		[DllImport(VisaDllName, EntryPoint = "#143", ExactSpelling = true, CharSet = CharSet.Ansi)]
		public static extern int viTerminate(int vi, short degree, int jobId);
	}
}
