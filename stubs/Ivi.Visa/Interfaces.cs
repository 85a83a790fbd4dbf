// Stand-in for the IVI VISA.NET shared components (Ivi.Visa): the session, resource manager, I/O
// and event interfaces the library implements, with the members its callers reach them by.
using System;

namespace Ivi.Visa
{
    public interface IVisaSession : IDisposable
    {
        int TimeoutMilliseconds { get; set; }
    }

    public interface INativeVisaSession : IVisaSession
    {
        int Handle { get; }
        string ResourceName { get; }
        string ResourceClass { get; }
        HardwareInterfaceType HardwareInterfaceType { get; }
        string GetAttributeString(NativeVisaAttribute attribute);
    }

    public interface IMessageBasedSession : IVisaSession
    {
        IMessageBasedRawIO RawIO { get; }
    }

    public interface IGpibSession : IMessageBasedSession { }

    public interface ITcpipSession2 : IMessageBasedSession { }

    public interface ITcpipSocketSession2 : IMessageBasedSession { }

    public interface ISerialSession : IMessageBasedSession { }

    public interface IUsbSession : IMessageBasedSession { }

    public interface IResourceManager : IDisposable { }

    public delegate void VisaAsyncCallback(IVisaAsyncResult result);

    public interface IVisaAsyncResult : IAsyncResult
    {
        byte[] Buffer { get; }
        long Count { get; }
        long Index { get; }
        bool IsAborted { get; }
    }

    public interface IMessageBasedRawIO
    {
        int ReadBufferSize { get; set; }
        void AbortAsyncOperation(IVisaAsyncResult result);
        IVisaAsyncResult BeginRead(byte[] buffer);
        IVisaAsyncResult BeginRead(int count);
        IVisaAsyncResult BeginRead(byte[] buffer, object state);
        IVisaAsyncResult BeginRead(int count, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count);
        IVisaAsyncResult BeginRead(byte[] buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginRead(int count, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer);
        IVisaAsyncResult BeginWrite(string buffer);
        IVisaAsyncResult BeginWrite(byte[] buffer, object state);
        IVisaAsyncResult BeginWrite(string buffer, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count);
        IVisaAsyncResult BeginWrite(byte[] buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginWrite(string buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state);
        long EndRead(IVisaAsyncResult result);
        string EndReadString(IVisaAsyncResult result);
        long EndWrite(IVisaAsyncResult result);
        byte[] Read();
        byte[] Read(long count);
        byte[] Read(long count, out ReadStatus readStatus);
        unsafe void Read(byte* buffer, long index, long count, out long actualCount, out ReadStatus readStatus);
        void Read(byte[] buffer, long index, long count, out long actualCount, out ReadStatus readStatus);
        string ReadString();
        string ReadString(long count);
        string ReadString(long count, out ReadStatus readStatus);
        void Write(byte[] buffer);
        void Write(string buffer);
        unsafe void Write(byte* buffer, long index, long count);
        void Write(byte[] buffer, long index, long count);
        void Write(string buffer, long index, long count);
    }

    public class VisaEventArgs : EventArgs
    {
        public VisaEventArgs(EventType eventType)
        {
            EventType = eventType;
        }

        public EventType EventType { get; }
    }

    public class UsbInterruptEventArgs : VisaEventArgs
    {
        public UsbInterruptEventArgs() : base(EventType.UsbInterrupt) { }
    }

    public interface INativeVisaEventArgs : IDisposable
    {
        VisaEventArgs EventArgs { get; }
        bool GetAttributeBoolean(int attribute);
        bool GetAttributeBoolean(NativeVisaAttribute attribute);
        byte GetAttributeByte(int attribute);
        byte GetAttributeByte(NativeVisaAttribute attribute);
        short GetAttributeInt16(int attribute);
        short GetAttributeInt16(NativeVisaAttribute attribute);
        int GetAttributeInt32(int attribute);
        int GetAttributeInt32(NativeVisaAttribute attribute);
        long GetAttributeInt64(int attribute);
        long GetAttributeInt64(NativeVisaAttribute attribute);
        string GetAttributeString(int attribute);
        string GetAttributeString(NativeVisaAttribute attribute);
    }

    public class ParseResult
    {
        public ParseResult(string originalResourceName, HardwareInterfaceType interfaceType, short interfaceNumber,
                           string resourceClass, string expandedUnaliasedName, string aliasIfExists)
        {
            OriginalResourceName = originalResourceName;
            InterfaceType = interfaceType;
            InterfaceNumber = interfaceNumber;
            ResourceClass = resourceClass;
            ExpandedUnaliasedName = expandedUnaliasedName;
            AliasIfExists = aliasIfExists;
        }

        public string OriginalResourceName { get; }
        public HardwareInterfaceType InterfaceType { get; }
        public short InterfaceNumber { get; }
        public string ResourceClass { get; }
        public string ExpandedUnaliasedName { get; }
        public string AliasIfExists { get; }
    }

    public class VisaException : Exception
    {
        public VisaException(string message) : base(message) { }
    }

    public class NativeVisaException : VisaException
    {
        public NativeVisaException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class IOTimeoutException : VisaException
    {
        /// <summary>
        /// The count and data are ignored in this stub, while the Ivi.Visa exception keeps them as
        /// ActualCount and ActualData.
        /// </summary>
        public IOTimeoutException(int actualCount, byte[] actualData, string message) : base(message) { }
    }
}
