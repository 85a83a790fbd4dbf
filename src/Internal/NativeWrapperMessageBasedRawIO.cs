using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ivi.Visa;
using System.Threading;
using System.Runtime.InteropServices;

namespace VelreFen.Visa.Internal
{
    internal class NativeWrapperMessageBasedRawIO : IMessageBasedRawIO
    {
        private const int ViSuccess = 0;
        private const int ViSuccessMaxCnt = 1073676294; // 0x3FFF0006
        private const int ViSuccessTermChar = 1073676293; // 0x3FFF0005
        private const int ViSuccessSync = 1073676443; // 0x3FFF009B
        private const int ViErrorTimeout = -1073807339; // 0xBFFF0015
        private const int ViErrorAbort = -1073807312; // 0xBFFF0030
        private const int ViAttrJobId = 1073692678; // 0x3FFF4006
        private const int ViAttrStatus = 1073692709; // 0x3FFF4025
        private const int ViAttrRetCount = 1073692710; // 0x3FFF4026

        /// <summary>
        /// Asyn results
        /// </summary>
        private Dictionary<int, NativeVisaAsyncResult> asyncResults;
        public int ReadBufferSize { get; set; }

        private readonly INativeVisaSession m_session;
        private GCHandle m_gchCallback;
        private readonly NativeMethods.ViEventHandler m_callback;
        // The result a begin call is starting, set only while that call holds the lock around
        // the native call.
        private NativeVisaAsyncResult m_startingResult;

        /// <summary>
        /// Native I/O-completion handler registered in the constructor. It runs on a driver thread,
        /// looks up the pending job by its id, records status and transferred byte count, then
        /// wakes waiters and runs the user callback.
        /// </summary>
        private int IoCompletionCallback(int vi, ViEventType inEventType, int inContext, int inUserHandle)
        {
            int jobId;
            int status;
            int retCount;
            int err;
            try
            {
                // Each attribute read returns its negative driver status straight to the driver; a
                // positive warning code is treated as success.
                err = NativeMethods.viGetAttribute(inContext, ViAttrJobId, out jobId);
                if (err < 0)
                {
                    return err;
                }
                status = 0;
                err = NativeMethods.viGetAttribute(inContext, ViAttrStatus, out status);
                if (err < 0)
                {
                    return err;
                }
                retCount = 0;
                err = NativeMethods.viGetAttribute(inContext, ViAttrRetCount, out retCount);
                if (err < 0)
                {
                    return err;
                }
                NativeVisaAsyncResult result;

                // get the result from the dictionary
                lock (asyncResults)
                {
                    // The job id is registered only after viReadAsync or viWriteAsync returns,
                    // while the begin call still holds this lock; taking the lock here makes the
                    // callback of another thread wait until the entry exists. A driver that
                    // completes the job on the starting thread, inside the native call, enters
                    // the lock again before the Add; that completion belongs to the result being
                    // started.
                    if (!asyncResults.ContainsKey(jobId) && m_startingResult == null)
                    {
                        throw new System.ArgumentException("jobId not found");
                    }

                    result = asyncResults.ContainsKey(jobId) ? asyncResults[jobId] : m_startingResult;
                    // Removing the entry here means each job completes at most once; a later
                    // AbortAsyncOperation on the same result finds no entry and throws
                    // ArgumentException.
                    asyncResults.Remove(jobId);

                    // update the status
                    result.Status = status;
                    result.IsCompleted = true;
                    result.Count = retCount;
                }

                // The wait handle is signalled outside the lock so a thread blocked in EndRead or
                // EndWrite can read Status and Count without contending for the dictionary; those
                // fields are set before the signal, so a woken waiter always sees the final
                // values.
                result.EventWaitHandle.Set(); // notify EventWaitHandle
                if (result.Callback != null)
                {
                    // Exceptions from the user callback are swallowed so they never propagate back
                    // into the native driver thread that invoked this handler.
                    try
                    {
                        result.Callback(result); // call the Callback with the result
                    }
                    catch (Exception)
                    { }
                }

            }
            catch (Exception)
            {
            }

            // Every path that reaches here, including an unknown job id caught below, reports
            // success to the driver.
            return 0;
        }

        ~NativeWrapperMessageBasedRawIO()
        {
            m_gchCallback.Free();
        }

        public NativeWrapperMessageBasedRawIO(INativeVisaSession session)
        {
            if (session == null)
                throw new System.ArgumentNullException("session");
            m_session = session;
            // Initial chunk size for chunked reads; _GetChunkSize starts from this value.
            ReadBufferSize = 4096;
            asyncResults = new Dictionary<int, NativeVisaAsyncResult>();

            // The delegate is kept in a field so it stays reachable as long as this object, which
            // its session holds, and native code may call it; if it were collected, the driver
            // would call through a dangling function pointer. The GC handle is weak, because a
            // strong one would root this object and its session, so neither would be finalized
            // and the native session never closed. The finalizer frees it.
            m_callback = new NativeMethods.ViEventHandler(this.IoCompletionCallback);
            m_gchCallback = GCHandle.Alloc(m_callback, GCHandleType.Weak);

            int status;
            status = NativeMethods.viInstallHandler(m_session.Handle, ViEventType.ViEventIoCompletion,
                m_callback, 0);
            NativeErrorHandler.CheckAndThrow(status);

            // Enables handler delivery for I/O completion events; failure is
            // tolerated only when the interface instance name starts with "RSIB", otherwise it
            // throws.
            status = NativeMethods.viEnableEvent(m_session.Handle, ViEventType.ViEventIoCompletion,
                (short)ViEventMech.VI_HNDLR, 0);

            if (status < ViSuccess)
            {
                String instrName = session.GetAttributeString(Ivi.Visa.NativeVisaAttribute.InterfaceInstanceName);
                if (!instrName.StartsWith("RSIB"))
                    NativeErrorHandler.CheckAndThrow(status);
            }

        }

        public override string ToString()
        {
            // A handle of zero or less is reported as an inactive session.
            if (m_session.Handle> 0)
            {
                return string.Format("VISA RawIO \"{0}\", vi={1}",
                    m_session.ResourceName, m_session.Handle);
            }
            else
            {
                return "VISA RawIO (Inactive)";
            }
        }

        #region AbortAsyncOperation

        /// <summary>
        /// Marks the result aborted only if it has not yet completed, then asks the driver to
        /// terminate the job. The result must still be registered, meaning not yet completed, or
        /// ArgumentException is thrown.
        /// </summary>
        public void AbortAsyncOperation(IVisaAsyncResult result)
        {
            var nvar = result as NativeVisaAsyncResult;
            lock (asyncResults)
            {
                if (!asyncResults.ContainsKey(nvar.JobId))
                {
                    throw new System.ArgumentException("Invalid reference to IVisaAsyncResult");
                }

                if (!nvar.IsCompleted)
                    nvar.IsAborted = true;
            }

            // viTerminate is called outside the lock because the driver may deliver the completion
            // callback, which takes the same lock, while terminating.
            int status = NativeMethods.viTerminate(m_session.Handle, 0, nvar.JobId);
            NativeErrorHandler.CheckAndThrow(status);
        }
        #endregion

        #region BeginRead

        public IVisaAsyncResult BeginRead(byte[] buffer)
        {
            return BeginRead(buffer, null);
        }

         /// <summary>
        ///  BeginRead method reads data into a buffer specified by the caller, using an asynchronous low -level I/O read invocation.
        ///  The method allows you to specify whether the operation is performed on all of a specified buffer, or only on a specified portion of it. 
        ///  You can define whether the I/O operation begins at the start or from a specific location in the buffer.
        /// To make VISA commands asynchronous with respect to the application program’s thread of execution
        /// </summary>
        public IVisaAsyncResult BeginRead(int count)
        {
            return BeginRead(count, null);
        }
        /// <summary>
        ///  BeginRead method reads data into a buffer specified by the caller, using an asynchronous low -level I/O read invocation.
        ///  The method allows you to specify whether the operation is performed on all of a specified buffer, or only on a specified portion of it. 
        ///  You can define whether the I/O operation begins at the start or from a specific location in the buffer.
        /// To make VISA commands asynchronous with respect to the application program’s thread of execution
        /// </summary>
        public IVisaAsyncResult BeginRead(byte[] buffer, object state)
        {
            if (buffer == null)
                throw new System.ArgumentOutOfRangeException("buffer");

            return BeginRead(buffer, 0, buffer.Length, state);
        }

        /// <inheritdoc/>
        /// <summary>
        /// To make VISA commands asynchronous with respect to the application program’s thread of execution
        /// </summary>
        public IVisaAsyncResult BeginRead(int count, object state)
        {
            if (count < 0)
                throw new System.ArgumentOutOfRangeException("count");

            var buffer = new byte[count];

            return BeginRead(buffer, state);

        }

        public IVisaAsyncResult BeginRead(byte[] buffer, long index, long count)
        {
            return BeginRead(buffer, index, count, null);
        }

        public IVisaAsyncResult BeginRead(byte[] buffer, VisaAsyncCallback callback, object state)
        {
            if (buffer == null)
                throw new System.ArgumentOutOfRangeException("buffer");
            return BeginRead(buffer, 0, buffer.Length, callback, state);
        }

        public IVisaAsyncResult BeginRead(int count, VisaAsyncCallback callback, object state)
        {
            if (count < 0)
                throw new System.ArgumentOutOfRangeException("count");

            var buffer = new byte[count];

            return BeginRead(buffer, callback, state);
        }

        /// <summary>
        /// Starts an asynchronous read into buffer[index .. index+count). The buffer is pinned by
        /// the async result so the driver can write into it after this method returns. index and
        /// count are converted with Convert.ToInt32, so values above Int32.MaxValue throw
        /// OverflowException.
        /// </summary>
        public IVisaAsyncResult BeginRead(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state)
        {
            int status;
            int retCount;

            if (buffer == null)
                throw new System.ArgumentException("buffer is null");
            if (index < 0)
                throw new System.ArgumentOutOfRangeException("index");
            if (count < 0)
                throw new System.ArgumentOutOfRangeException("count");
            if (buffer.Length < (index + count))
                throw new System.ArgumentOutOfRangeException("count exceeds size of buffer");


            // The lock is held across the native call and the Add so the completion callback
            // cannot look up this job id before it is registered.
            lock (asyncResults)
            {
                var asyncResult = new NativeVisaAsyncResult(ref buffer)
                {
                    IsRead = true,
                    AsyncState = state,
                    Callback = callback,
                    Index = index
                };

                m_startingResult = asyncResult;
                status = NativeMethods.viReadAsync(m_session.Handle,
                    asyncResult.hBuffer.AddrOfPinnedObject() + Convert.ToInt32(index),
                    Convert.ToInt32(count),
                    out retCount);
                m_startingResult = null;
                NativeErrorHandler.CheckAndThrow(status, m_session, "viReadAsync");

                asyncResult.JobId = retCount;
                if (status == ViSuccessSync)
                {
                    asyncResult.CompletedSynchronously = true;
                }
                // A job that already completed inside the native call keeps its own status and is
                // not registered. The driver's returned job id is the dictionary key; Add throws
                // if that id is already pending.
                if (!asyncResult.IsCompleted)
                {
                    asyncResult.Status = status;
                    asyncResults.Add(retCount, asyncResult);
                }

                return asyncResult;
            }
        }

        public IVisaAsyncResult BeginRead(byte[] buffer, long index, long count, object state)
        {
            return BeginRead(buffer, index, count, null, state);
        }

        #endregion

        #region BeginWrite

        public IVisaAsyncResult BeginWrite(byte[] buffer)
        {
            return BeginWrite(buffer, null, null);
        }

        /// <summary>
        /// BeginWrite method begins an asynchronous write operation according to the given Visa session.
        /// </summary>
        public IVisaAsyncResult BeginWrite(string buffer)
        {
            return BeginWrite(buffer, null, null);
        }

        /// <summary>
        /// BeginWrite method begins an asynchronous write operation according to the given Visa session.
        /// </summary>
        public IVisaAsyncResult BeginWrite(byte[] buffer, object state)
        {
            return BeginWrite(buffer, null, state);
        }

        /// <summary>
        /// BeginWrite method begins an asynchronous write operation according to the given Visa session.
        /// </summary>
        public IVisaAsyncResult BeginWrite(string buffer, object state)
        {
            return BeginWrite(buffer, null, state);
        }

        public IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count)
        {
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");

            return BeginWrite(buffer, index, count, null, null);
        }

        /// <inheritdoc/>
        /// <summary>
        /// <para>BeginWrite method begins an asynchronous write operation according to the given Visa session.</para>
        /// <para>To make VISA commands asynchronous with respect to the application program’s thread of execution</para>
        /// </summary>
        public IVisaAsyncResult BeginWrite(byte[] buffer, VisaAsyncCallback callback, object state)
        {
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");
            return BeginWrite(buffer, 0, buffer.Length, callback, state);
        }

        /// <inheritdoc/>
        /// <summary>
        /// <para>BeginWrite method begins an asynchronous write operation according to the given Visa session.</para>
        /// <para>To make VISA commands asynchronous with respect to the application program’s thread of execution</para>
        /// </summary>
        public IVisaAsyncResult BeginWrite(string buffer, VisaAsyncCallback callback, object state)
        {
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");

            var myAsciiEncoding = System.Text.Encoding.GetEncoding("us-ascii",
                System.Text.EncoderFallback.ExceptionFallback,
                System.Text.DecoderFallback.ExceptionFallback);
            byte[] bytes = myAsciiEncoding.GetBytes(buffer);
            return BeginWrite(bytes, callback, state);

        }

        public IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count, object state)
        {
            return BeginWrite(buffer, index, count, null, state);
        }


        /// <inheritdoc/>
        /// <summary>
        /// <para>BeginWrite method begins an asynchronous write operation according to the given Visa session.</para>
        /// <para>The method allows you to specify whether the operation is performed on all of a specified buffer,
        /// or only on a specified portion of it. You can define whether the operation starts at the start of the buffer
        /// or from a particular location within the buffer.</para>
        /// <para>To make VISA commands asynchronous with respect to the application program’s thread of execution</para>
        /// </summary>
        public IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state)
        {
            if (buffer == null)
                throw new System.ArgumentException("buffer is null");
            if (index < 0)
                throw new System.ArgumentOutOfRangeException("index");
            if (count < 0)
                throw new System.ArgumentOutOfRangeException("count");
            if (buffer.Length < (index + count))
                throw new System.ArgumentOutOfRangeException("count exceeds size of buffer");

            int status;
            int retCount;
            var asyncResult = new NativeVisaAsyncResult(ref buffer)
            {
                IsRead = false,
                AsyncState = state,
                Index = index,
                Callback = callback
            };

            // As with BeginRead, the lock spans the native call and registration so completion
            // cannot overtake the Add.
            lock (asyncResults)
            {
                m_startingResult = asyncResult;
                status = NativeMethods.viWriteAsync(m_session.Handle,
                    asyncResult.hBuffer.AddrOfPinnedObject() + Convert.ToInt32(index),
                    Convert.ToInt32(count),
                    out retCount);
                m_startingResult = null;
                NativeErrorHandler.CheckAndThrow(status, m_session, "BeginWrite");

                asyncResult.JobId = retCount;
                if (status == ViSuccessSync)
                {
                    asyncResult.CompletedSynchronously = true;
                }
                // A job that already completed inside the native call keeps its own status and is
                // not registered.
                if (!asyncResult.IsCompleted)
                {
                    asyncResult.Status = status;
                    asyncResults.Add(retCount, asyncResult);
                }
            }
            return asyncResult;
        }

        #endregion

        #region EndRead

        /// <summary>
        /// Asynchronous read e/n
        /// </summary>
        public long EndRead(IVisaAsyncResult result)
        {
            if (result == null)
                throw new System.ArgumentNullException("result");
            // WaitOne with no timeout blocks until the completion callback signals, so it only
            // returns true; the abort branch is reached only if a wait handle reports otherwise.
            bool signaled = result.AsyncWaitHandle.WaitOne();
            if (signaled == false)
            {
                NativeErrorHandler.CheckAndThrow(ViErrorAbort, m_session, "Operation: EndRead"); 
            }

            var myAsyncResult = result as NativeVisaAsyncResult;
            NativeErrorHandler.CheckAndThrow(myAsyncResult.Status, m_session, "EndRead");
            return result.Count;
        }

        public string EndReadString(IVisaAsyncResult result)
        {
            long byteCount = this.EndRead(result);
            // ASCII decoding of the byteCount bytes the read stored from Index on.
            return System.Text.Encoding.ASCII.GetString(result.Buffer, (int)result.Index, (int)byteCount);
        }

        #endregion

        #region EndWrite

        public long EndWrite(IVisaAsyncResult result)
        {
            if (result == null)
                throw new System.ArgumentNullException("result");
            bool signaled = result.AsyncWaitHandle.WaitOne();
            if (signaled == false)
            {
                NativeErrorHandler.CheckAndThrow(ViErrorAbort, m_session, "Operation: EndWrite");
            }

            var myAsyncResult = result as NativeVisaAsyncResult;
            NativeErrorHandler.CheckAndThrow(myAsyncResult.Status, m_session, "EndWrite");
            return result.Count;

        }

        #endregion

        #region Read

        /// <summary>
        /// Maps the driver's success codes to a ReadStatus: 0 means END was received, 0x3FFF0005
        /// means the termination character was seen, 0x3FFF0006 means the requested count filled.
        /// Any other code becomes Unknown.
        /// </summary>
        protected static ReadStatus ConvertToReadStatus(int status)
        {
            switch (status)
            {
                case ViSuccess:
                    return ReadStatus.EndReceived;
                case ViSuccessTermChar:
                    return ReadStatus.TerminationCharacterEncountered;
                case ViSuccessMaxCnt:
                    return ReadStatus.MaximumCountReached;
                default:
                    return ReadStatus.Unknown;
            }
        }

        /// <summary>
        /// Reads in growing chunks until the driver stops reporting "max count reached" or count
        /// bytes have arrived. Int64.MaxValue means no limit. Each chunk and its actual byte count
        /// are appended to aResults in order.
        /// </summary>
        private void Read(long count, out ReadStatus readStatus, out int iReadBytes,
            ref System.Collections.Generic.LinkedList<Tuple<int, byte[]>> aResults)
        {
            if (count != Int64.MaxValue)
            {
                if (count < 0 || count > Int32.MaxValue)
                    throw new System.ArgumentOutOfRangeException("count");
            }
            if (aResults == null)
                throw new System.ArgumentNullException("aResults");

            var status = ViSuccessMaxCnt;
            int bytesToRead;
            int newChunkSize;
            byte[] aReadResult;
            int retCount;
            iReadBytes = 0;
            newChunkSize = 0;
            while ((status == ViSuccessMaxCnt) && (iReadBytes < count))
            {
                newChunkSize = _GetChunkSize(newChunkSize);
                bytesToRead = newChunkSize;
                if (count < Int64.MaxValue)
                    bytesToRead = Math.Min(bytesToRead, (int)count - iReadBytes);

                aReadResult = new byte[bytesToRead];
                status = NativeMethods.viUnsafeRead(m_session.Handle, aReadResult, bytesToRead, out retCount);

                // The byte count is added before the status check, so if it throws, iReadBytes
                // still reflects the partial data.
                iReadBytes += retCount;

                NativeErrorHandler.CheckAndThrow(status, m_session, "Operation: Read");
                aResults.AddLast(new Tuple<int, byte[]>(retCount, aReadResult));
            }
            readStatus = ConvertToReadStatus(status);
        }

        /// <summary>
        /// Concatenates the valid prefix of each chunk; iReadBytes must equal the sum of the chunk
        /// counts, or BlockCopy overruns or leaves trailing zeros.
        /// </summary>
        private static byte[] _Combine(System.Collections.Generic.IEnumerable<Tuple<int, byte[]>> aList,
            int iReadBytes)
        {
            if (aList == null)
                throw new System.ArgumentNullException("aList");
            if (iReadBytes < 0)
                throw new System.ArgumentOutOfRangeException("iReadBytes");

            var retVal = new byte[iReadBytes];
            int ndx = 0;
            foreach (var itm in aList)
            {
                Buffer.BlockCopy(itm.Item2, 0, retVal, ndx, itm.Item1);
                ndx += itm.Item1;
            }
            return retVal;
        }
        /// <summary>
        /// Get chunk size
        /// </summary>
        /// <param name="currentChunkSize"></param>
        /// <returns></returns>
        private int _GetChunkSize(int currentChunkSize)
        {
            if (currentChunkSize == 0)
                return ReadBufferSize;

            // Double the buffer size, up to at most 1,000,000 bytes.
            currentChunkSize *= 2;
            if (currentChunkSize > 1000000)
                currentChunkSize = 1000000;
            return currentChunkSize;
        }

        public byte[] Read()
        {
            return Read(Int64.MaxValue);
        }

        public byte[] Read(long count)
        {
            ReadStatus readStatus;
            return Read(count, out readStatus);
        }

        public byte[] Read(long count, out ReadStatus readStatus)
        {
            int bytesRead;
            var bytesReadList = new System.Collections.Generic.LinkedList<Tuple<int, byte[]>>();
            this.Read(count, out readStatus, out bytesRead, ref bytesReadList);
            return _Combine(bytesReadList, bytesRead);

        }

        public unsafe void Read(byte* buffer, long index, long count, out long actualCount, out ReadStatus readStatus)
        {
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");
            if (index < 0 || index > Int32.MaxValue)
                throw new System.ArgumentOutOfRangeException("index");
            if (count < 0 || count > Int32.MaxValue)
                throw new System.ArgumentOutOfRangeException("count");

            int srcActualCount;
            int status = NativeMethods.viRead(m_session.Handle, buffer + (int)index, (int)count, out srcActualCount);
            actualCount = srcActualCount;
            NativeErrorHandler.CheckAndThrow(status, m_session, "Operation: Read");
            readStatus = ConvertToReadStatus(status);
        }

        public void Read(byte[] buffer, long index, long count, out long actualCount, out ReadStatus readStatus)
        {
            int srcActualCount;
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");
            if (index < 0 || index > Int32.MaxValue)
                throw new System.ArgumentOutOfRangeException("index");
            // Read(long,...) rejects counts above Int32.MaxValue, so no separate upper check is
            // needed here.
            if (count < 0 || ((buffer.Length - index) < count))
                throw new System.ArgumentOutOfRangeException("count");

            var bytesReadList = new System.Collections.Generic.LinkedList<Tuple<int, byte[]>>();
            Read(count, out readStatus, out srcActualCount, ref bytesReadList);
            actualCount = srcActualCount;
            var itemIndex = (int)index;
            foreach (var itm in bytesReadList)
            {
                Buffer.BlockCopy(itm.Item2, 0, buffer, itemIndex, itm.Item1);
                itemIndex += itm.Item1;
            }
        }

        public string ReadString()
        {
            ReadStatus readStatus;
            return ReadString(Int64.MaxValue, out readStatus);
        }

        public string ReadString(long count)
        {
            ReadStatus readStatus;
            return ReadString(count, out readStatus);
        }

        /// <summary>
        /// Chunked text read into a StringBuilder, stopping on anything but "max count reached" or
        /// once count characters are collected. On error, the message includes up to the first 50
        /// characters already read.
        /// </summary>
        public string ReadString(long count, out ReadStatus readStatus)
        {
            if (count != Int64.MaxValue)
            {
                if (count < 0 || count > Int32.MaxValue)
                    throw new System.ArgumentOutOfRangeException("count");
            }
            var chunkSize = _GetChunkSize(0);
            var text = new StringBuilder(chunkSize);

            var readBuffer = new StringBuilder(chunkSize);

            var status = ViSuccessMaxCnt;
            int bytesToRead;
            int readCnt;
            while ((status == ViSuccessMaxCnt) &&
                (text.Length < count))
            {
                bytesToRead = chunkSize;
                if (count < Int64.MaxValue)
                    bytesToRead = Math.Min(bytesToRead, (int)count - text.Length);

                readBuffer.Clear();
                readBuffer.EnsureCapacity(chunkSize);
                status = NativeMethods.viRead(m_session.Handle, readBuffer, bytesToRead, out readCnt);

                // The next chunk size is computed right after each read, so chunks grow 4096,
                // 8192, … for the default size.
                chunkSize = _GetChunkSize(chunkSize);

                var tmpStr = readBuffer.ToString(0, readCnt);
                text.Append(tmpStr);

                if (status >= 0)
                {
                }
                else if (readCnt > 0)
                {
                    var dataRead = text.ToString(0, Math.Min(50, text.Length));
                    // Timeouts on serial sessions and any error on raw TCP sockets add a hint
                    // about enabling a line-feed termination character, since these interfaces do
                    // not end messages on their own.
                    if ((status == ViErrorTimeout &&
                         m_session.HardwareInterfaceType == HardwareInterfaceType.Serial) ||
                        (m_session.HardwareInterfaceType == HardwareInterfaceType.Tcp &&
                         m_session.ResourceClass == "SOCKET"))
                    {
                        var strmsg = string.Format("Operation: ReadString.\nThe data read: '{0}'\n. Make sure you set the rmSession.TerminationCharacterEnabled=true and rmSession.TerminationCharacter=10\n", dataRead);
                        NativeErrorHandler.CheckAndThrow(status, m_session, strmsg);
                    }
                    else
                    {
                        var strmsg = string.Format("Operation: ReadString.\nThe data read: '{0}'.\n", dataRead);
                        NativeErrorHandler.CheckAndThrow(status, m_session, strmsg);
                    }
                }
                else // readCnt == 0
                {
                    var strmsg = $"Operation: ReadString.\n";
                    NativeErrorHandler.CheckAndThrow(status, m_session, strmsg);
                }
            }

            readStatus = ConvertToReadStatus(status);
            return text.ToString();
        }
        #endregion

        #region Write

        protected int WriteRetCount(byte[] buffer)
        {
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");

            int retCount;
            var buffLength = buffer.Length;

            var status = NativeMethods.viWrite(m_session.Handle, buffer, buffLength, out retCount);
            NativeErrorHandler.CheckAndThrow(status, m_session, "Operation: Write");
            return retCount;
        }

        public void Write(byte[] buffer)
        {
            WriteRetCount(buffer);
        }

        public void Write(string buffer)
        {
            var ascii = System.Text.Encoding.GetEncoding("us-ascii",
                System.Text.EncoderFallback.ExceptionFallback,
                System.Text.DecoderFallback.ExceptionFallback);
            var bytes = ascii.GetBytes(buffer);
            Write(bytes);
        }

        public unsafe void Write(byte* buffer, long index, long count)
        {
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");
            if (index < 0 || index > Int32.MaxValue)
                throw new System.ArgumentOutOfRangeException("index");
            if (count < 0 || count > Int32.MaxValue)
                throw new System.ArgumentOutOfRangeException("count");

            int retCount;
            int status = NativeMethods.viWrite(m_session.Handle, buffer + (int)index, (int)count, out retCount);
            NativeErrorHandler.CheckAndThrow(status, m_session, "Operation: Write");
        }

        public void Write(byte[] buffer, long index, long count)
        {
            int retCount;
            int myCount = (int)count;
            int myIndex = (int)index;
            int status;
            string s;
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");
            if (index < 0 || index > Int32.MaxValue)
                throw new System.ArgumentOutOfRangeException("index");
            if (count < 0 || count > Int32.MaxValue)
                throw new System.ArgumentOutOfRangeException("index or count");
            if (buffer.Length - index < count)
                throw new System.ArgumentOutOfRangeException("index or count");

            // Writing the whole array avoids a copy; any other range is copied to a new array
            // because viWrite here takes an array starting at element 0.
            if (index == 0 && myCount == buffer.Length)
            {
                status = NativeMethods.viWrite(m_session.Handle, buffer, myCount, out retCount);
                if(status >= 0) return;
                // The error message shows at most the first 50 bytes of the data that was sent,
                // limited by retCount.
                s = string.Format("Operation: Write whole buffer '{0}'", Encoding.ASCII.GetString(buffer, 0, Math.Min(50,retCount)));
                NativeErrorHandler.CheckAndThrow(status, m_session, s);
                return;
            }
            var myBuffer = new byte[myCount];
            Buffer.BlockCopy(buffer, myIndex, myBuffer, 0, myCount);
            status = NativeMethods.viWrite(m_session.Handle, myBuffer, myCount, out retCount);
            if(status >= 0) return;
            s = string.Format("Operation: Write partial buffer '{0}'", Encoding.ASCII.GetString(myBuffer, 0, Math.Min(50,retCount)));
            NativeErrorHandler.CheckAndThrow(status, m_session, s);
        }

        public void Write(string buffer, long index, long count)
        {
            if (buffer == null)
                throw new System.ArgumentNullException("buffer");

            // Substring throws ArgumentOutOfRangeException for a bad range; the casts truncate
            // values above Int32.MaxValue.
            Write(buffer.Substring((int)index, (int)count));
        }
        #endregion

    }
}
