using System;
using System.Threading;
using Ivi.Visa;
using System.Runtime.InteropServices;

namespace VelreFen.Visa
{
    /// <summary>
    /// Provides a native class for asynchronous read and write operations on 
    /// VISA sessions.<br/>
    /// The class is adopted from <see cref="IAsyncResult"/> implementation in .NET FCL and
    /// extends it by few properties requested by VISA.<br/>
    /// The event handle is created when the object is constructed.
    /// </summary>
    public class NativeVisaAsyncResult : IVisaAsyncResult
    {

        /// <summary>
        /// The job id returned by the native asynchronous read or write call. 
        /// It should be unique among all operations because the handler receives only the ID and the status and is used to construct this object.
        /// </summary>
        public Int32 JobId { get; set; }
        /// <summary>
        /// Indicates if the operation was read or write operation. <code>True</code> means read otherwise it is write.
        /// </summary>
        public bool IsRead { get; set; }
        /// <summary>
        /// The delegate for callback method.
        /// </summary>
        public VisaAsyncCallback Callback { get; set; }
        /// <summary>
        /// The handle on the buffer in the memory pinned down via 
        /// <see cref="GCHandle"/> <see cref="GCHandle.Alloc(object,GCHandleType)"/> method.
        /// </summary>
        public GCHandle hBuffer { get; private set; }
        /// <summary>
        /// A flag if unsure allocation and deallocation of the buffer
        /// </summary>
        private Int32 uCompleted = 0;
        /// <summary>
        /// Constructs the auxiliary async state object.
        /// </summary>
        /// <param name="buffer"></param>
        public NativeVisaAsyncResult(ref byte[] buffer)
        {		
            Callback = null;
            JobId = 0;
            IsRead = false;
            // The caller's array itself is kept, not a copy, so read data lands in it.
            Buffer = buffer;
            // Pinning keeps the array at a fixed address while the driver reads or writes it
            // asynchronously. The pin lasts until IsCompleted is first set.
            hBuffer = GCHandle.Alloc(Buffer, GCHandleType.Pinned);
            this.Index = 0;
            this.IsAborted = false;
            this.CompletedSynchronously = false;
            // Manual reset keeps the handle signaled once it is set, so waiters that arrive after
            // completion still return at once.
            EventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            this.AsyncState = null;
            Status = 0;
        }
        /// <summary>
        /// Asynchronous operation status
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// User defined object that qualifies or contains information about an asynchronous operation.
        /// </summary>
        public object AsyncState { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="WaitHandle"/> that is used to wait while executing an operation asynchronously.
        /// </summary>
        public EventWaitHandle EventWaitHandle
        {
            get;
            set;
        }

    #region IVisaAsyncResult Members

        /// <summary>
        /// Gets a <see cref="T:System.Threading.WaitHandle"/> that is used to wait for an asynchronous operation to complete. <br/>
        /// It is simply conversion from private class type <see cref="EventWaitHandle"/> to public type <see cref="IAsyncResult.AsyncWaitHandle"/>.
        /// </summary>
        public WaitHandle AsyncWaitHandle
        {
            get { return EventWaitHandle; }
        }

        /// <summary>
        /// Gets a value that indicates whether the asynchronous operation completed synchronously.
        /// </summary>
        /// <value></value>
        /// <returns>true if the asynchronous operation completed synchronously; otherwise, false.</returns>
        public bool CompletedSynchronously { get; set; }

        /// <summary>
        /// Gets a value that indicates whether the asynchronous operation has completed. <br/>
        /// It checks atomically the private member variable uCompleted, which is zero at the begining of IO operation.
        /// </summary>
        /// <value></value>
        /// <returns>true if the operation is complete; otherwise, false.</returns>
        public bool IsCompleted
        {
            get
            {
                // uCompleted is zero until the first IsCompleted assignment, then stays 1.
                return (uCompleted != 0);
            }
            set
            {
                // Only the first set frees the pin, whatever value is assigned, even false. Later
                // or concurrent sets find uCompleted already 1 and skip Free, which would throw on
                // a handle that is already freed.
                if (Interlocked.Exchange(ref uCompleted, 1) == 0)
                {
                    hBuffer.Free();
                }
            }
        }

        /// <summary>
        /// This buffer provides data to Read operation or is an input data for Write operation 
        /// </summary>
        public byte[] Buffer { get; private set; }

        /// <summary>
        /// The number of bytes which have already been read from or written to the buffer.
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// Offset where new bytes are to be stored in the buffer for Read operation. Or it 
        /// points to a next byte to be written for Write operation.
        /// </summary>
        public long Index { get; set; }

        /// <summary>
        /// Indicates that the asynchronous operation was aborted by <see cref="Session.DiscardEvents(EventType[])"/>.
        /// The event <see cref="IVisaSession.IOCompleted"/> is much more user friendly need-to-be-checked interface then this property and thus should be chosen instead.
        /// </summary>
        public bool IsAborted { get; set; }
    #endregion
    }
}
