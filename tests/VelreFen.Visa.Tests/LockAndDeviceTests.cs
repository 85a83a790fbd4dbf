using Ivi.Visa;
using Xunit;

namespace VelreFen.Visa.Tests
{
    public class LockAndDeviceTests : IDisposable
    {
        private const string Gpib = "GPIB0::9::INSTR";
        private const string Socket = "TCPIP0::lab-psu::5025::SOCKET";
        private const string Serial = "ASRL2::INSTR";
        private const string Usb = "USB0::0x0AAD::0x0042::SN7::INSTR";

        private readonly ResourceManager _rm;
        private readonly List<IVisaSession> _opened = new List<IVisaSession>();

        public LockAndDeviceTests()
        {
            Instruments.Present(Gpib, Socket, Serial, Usb);
            _rm = new ResourceManager();
        }

        public void Dispose()
        {
            _opened.ForEach(s => s.Dispose());
            _rm.Dispose();
        }

        /// <summary>
        /// Casts to the expected session class and records the session for Dispose.
        /// </summary>
        private T Open<T>(string name) where T : IVisaSession
        {
            var session = (T)_rm.Open(name);
            _opened.Add(session);
            return session;
        }

        [Fact]
        public void ExclusiveLockKeepsOtherSessionsOutUntilUnlocked()
        {
            var owner = Open<GpibSession>(Gpib);
            var other = Open<GpibSession>(Gpib);

            // Once owner holds the exclusive lock, other's lock attempt times out after 30 ms. Its
            // writes fail with the same native code through both the string overload and the
            // pointer overload.
            owner.LockResource(100);
            Assert.Equal(ResourceLockState.ExclusiveLock, owner.ResourceLockState);
            Assert.Throws<IOTimeoutException>(() => other.LockResource(30));
            var e = Assert.Throws<NativeVisaException>(() => other.RawIO.Write("*RST\n"));
            Assert.Equal(unchecked((int)0xBFFF000F), e.ErrorCode);
            Assert.Equal(e.ErrorCode, Assert.Throws<NativeVisaException>(() => WriteFromPointer(other, new byte[] { 42 })).ErrorCode);

            // Unlocking twice is an error that names ERROR_SESN_NLOCKED. After the first unlock,
            // other can lock, write and read its echo back.
            owner.UnlockResource();
            Assert.Equal(ResourceLockState.NoLock, owner.ResourceLockState);
            Assert.Contains("ERROR_SESN_NLOCKED", Assert.Throws<NativeVisaException>(() => owner.UnlockResource()).Message);
            other.LockResource(30);
            other.RawIO.Write("*RST\n");
            Assert.Equal("*RST\n", other.RawIO.ReadString());
            other.UnlockResource();

            // Opening with ExclusiveLock takes the lock as part of the open, so a second open
            // asking for a shared lock times out.
            var opened = (GpibSession)_rm.Open(Gpib, AccessModes.ExclusiveLock, 100);
            _opened.Add(opened);
            Assert.Equal(ResourceLockState.ExclusiveLock, opened.ResourceLockState);
            Assert.Throws<IOTimeoutException>(() => _rm.Open(Gpib, AccessModes.SharedLock, 30));

            // A session dropped without Dispose is closed by its finalizer, which ends its lock.
            WeakReference wr = null;
            // The session is created inside a lambda so that this method's frame keeps no
            // reference to it. The collection and the finalizer run then have to release its lock,
            // which the 100 ms exclusive open of the same socket below relies on.
            new Action(() => wr = new WeakReference(_rm.Open(Socket, AccessModes.ExclusiveLock, 100)))();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(wr.IsAlive);
            _rm.Open(Socket, AccessModes.ExclusiveLock, 100).Dispose();
        }

        private static unsafe void WriteFromPointer(IMessageBasedSession session, byte[] data)
        {
            // Pins the array so that the pointer stays valid during the call; data.Length bytes
            // are written from index 0.
            fixed (byte* p = data)
                session.RawIO.Write(p, 0, data.Length);
        }

        [Fact]
        public void SharedLockReturnsTheKeyAndAdmitsOnlyItsHolders()
        {
            var first = Open<GpibSession>(Gpib);
            var second = Open<GpibSession>(Gpib);
            var outsider = Open<GpibSession>(Gpib);

            // A shared lock returns its key, and a second session that gives the same key joins
            // it. A different key or an exclusive request from outsider times out.
            Assert.Equal("bench", first.LockResource(100, "bench"));
            Assert.Equal("bench", second.LockResource(100, "bench"));
            Assert.Equal(ResourceLockState.SharedLock, second.ResourceLockState);
            Assert.Throws<IOTimeoutException>(() => outsider.LockResource(30, "other"));
            Assert.Throws<IOTimeoutException>(() => outsider.LockResource(30));

            first.UnlockResource();
            second.UnlockResource();
            Assert.StartsWith("RallaVan32-key-", outsider.LockResource(30, null));
        }

        [Fact]
        public void ClearDropsPendingDataAndTheStatusByteShowsIt()
        {
            var session = Open<GpibSession>(Gpib);
            // The status byte is 0 with nothing pending. After a write, the echo sets
            // MessageAvailable (0x10), and Clear after the trigger drops that data again.
            Assert.Equal((StatusByteFlags)0, session.ReadStatusByte());
            session.RawIO.Write("MEAS?\n");
            Assert.Equal(StatusByteFlags.MessageAvailable, session.ReadStatusByte());

            session.AssertTrigger();
            session.Clear();
            Assert.Equal((StatusByteFlags)0, session.ReadStatusByte());
        }

        [Fact]
        public void RemoteLocalCommandsDriveTheRenLine()
        {
            var session = Open<GpibSession>(Gpib);
            // Remote asserts REN, GoToLocal for the one instrument leaves REN asserted, and only
            // LocalWithoutLockout unasserts it.
            session.SendRemoteLocalCommand(RemoteLocalMode.Remote);
            Assert.Equal(LineState.Asserted, session.RenState);
            session.SendRemoteLocalCommand(GpibInstrumentRemoteLocalMode.GoToLocal);
            Assert.Equal(LineState.Asserted, session.RenState);
            session.SendRemoteLocalCommand(RemoteLocalMode.LocalWithoutLockout);
            Assert.Equal(LineState.Unasserted, session.RenState);
        }

        [Fact]
        public void SerialStopBitsMapToTenthsOfABit()
        {
            var serial = Open<SerialSession>(Serial);
            // Enum values are tenths of a bit, so OneAndOneHalf is stored as 15 and a raw 20 reads
            // back as Two. A value such as 3, which names no mode, is refused before anything is
            // stored.
            Assert.Equal(SerialStopBitsMode.One, serial.StopBits);
            serial.StopBits = SerialStopBitsMode.OneAndOneHalf;
            Assert.Equal(15, serial.GetAttributeInt16(NativeVisaAttribute.Stopbits));
            serial.SetAttributeInt16(NativeVisaAttribute.Stopbits, 20);
            Assert.Equal(SerialStopBitsMode.Two, serial.StopBits);
            Assert.Throws<ArgumentOutOfRangeException>(() => serial.StopBits = (SerialStopBitsMode)3);
        }

        [Fact]
        public void FlushOnlyDiscards()
        {
            var socket = Open<TcpipSocket>(Socket);
            var serial = Open<SerialSession>(Serial);
            // Flushing without discarding is refused on both session kinds, with a fixed message.
            Assert.Equal("Performing I/O to the device is not supported",
                Assert.Throws<NotSupportedException>(() => socket.Flush(IOBuffers.Read, false)).Message);
            Assert.Throws<NotSupportedException>(() => serial.Flush(IOBuffers.Read, false));

            socket.RawIO.Write("DATA?\n");
            // Discarding the write buffer leaves the echoed reply pending, so MessageAvailable
            // stays set; discarding the read buffer removes it.
            socket.Flush(IOBuffers.Write, true);
            Assert.Equal(StatusByteFlags.MessageAvailable, socket.ReadStatusByte());
            socket.Flush(IOBuffers.Read, true);
            Assert.Equal((StatusByteFlags)0, socket.ReadStatusByte());
        }

        [Fact]
        public void SetBufferSizeReportsUnsupportedBuffersAndRefusesNegativeSizes()
        {
            var serial = Open<SerialSession>(Serial);
            var socket = Open<TcpipSocket>(Socket);
            // True when the buffers are accepted and false when the session kind has no such
            // buffer: In for serial, Out for the socket. A negative size throws on both.
            Assert.True(serial.SetBufferSize(IOBuffers.Read | IOBuffers.Write, 4096));
            Assert.False(serial.SetBufferSize(IOBuffers.In, 4096));
            Assert.False(socket.SetBufferSize(IOBuffers.Out, 4096));
            Assert.Throws<ArgumentOutOfRangeException>(() => socket.SetBufferSize(IOBuffers.Read, -1));
            Assert.Throws<ArgumentOutOfRangeException>(() => serial.SetBufferSize(IOBuffers.Read, -1));
        }

        [Fact]
        public void UsbControlInTrimsToWhatTheDeviceReturned()
        {
            // Writes five bytes by a control-out transfer. A control-in asking for 64 bytes
            // returns only those five, and one asking for 3 returns the first three.
            using var usb = new UsbSession(Usb, AccessModes.None, 2000, true);
            usb.ControlOut(0x40, 1, 0, 0, new byte[] { 9, 8, 7, 6, 5 });
            Assert.Equal(new byte[] { 9, 8, 7, 6, 5 }, usb.ControlIn(unchecked((short)0xC0), 1, 0, 0, 64));
            Assert.Equal(new byte[] { 9, 8, 7 }, usb.ControlIn(unchecked((short)0xC0), 1, 0, 0, 3));

            // Constructing a UsbSession directly on a resource of another kind fails with a
            // message that names the resource and the Usb class.
            var e = Assert.Throws<VisaException>(() => new UsbSession(Gpib, AccessModes.None, 2000, true));
            Assert.Equal("Opening 'GPIB0::9::INSTR' as Usb session failed", e.Message);
        }
    }
}
