/*
 * Exercises a message-based VISA session against the lab multimeter resource, checking attribute
 * round trips, chunked raw reads and writes, termination-character handling and read timeouts.
 * xUnit creates a fresh instance for each test, so each test gets its own manager and session from
 * the constructor and releases them in Dispose. The read tests expect whatever is written to come
 * back on the next read.
 */
using Ivi.Visa;
using Xunit;

namespace VelreFen.Visa.Tests
{
    public class SessionIOTests : IDisposable
    {
        private readonly ResourceManager _rm;
        private readonly MessageBasedSession _session;

        /// <summary>
        /// Instruments.Present is called with the resource name before the manager opens it.
        /// </summary>
        public SessionIOTests()
        {
            Instruments.Present("TCPIP0::lab-dmm::inst0::INSTR");
            _rm = new ResourceManager();
            _session = (MessageBasedSession)_rm.Open("TCPIP0::lab-dmm::inst0::INSTR");
        }

        public void Dispose()
        {
            // The session is released before the manager that opened it.
            _session.Dispose();
            _rm.Dispose();
        }

        [Fact]
        public void AttributesAreSetAndReadBack()
        {
            // 2000 ms is the value expected on a freshly opened session.
            Assert.Equal(2000, _session.TimeoutMilliseconds);
            _session.TimeoutMilliseconds = 750;
            Assert.Equal(750, _session.TimeoutMilliseconds);
            Assert.Equal("TCPIP0::lab-dmm::inst0::INSTR", _session.ResourceName);
            Assert.Equal(HardwareInterfaceType.Tcpip, _session.HardwareInterfaceType);

            _session.SetAttributeString(NativeVisaAttribute.TcpipHostname, "bench-7");
            Assert.Equal("bench-7", _session.GetAttributeString(NativeVisaAttribute.TcpipHostname));
            // 0x100004B00 is 2^32 plus 0x4B00 (19200), so the 32-bit read is expected to return
            // only the low 32 bits.
            _session.SetAttributeInt64(NativeVisaAttribute.Baud, 0x100004B00);
            Assert.Equal(19200, _session.GetAttributeInt32(NativeVisaAttribute.Baud));

            // Reading an attribute this session does not support is expected to raise a
            // NativeVisaException whose message names the native error.
            var e = Assert.Throws<NativeVisaException>(() => _session.GetAttributeInt32(NativeVisaAttribute.AsrlXonChar));
            Assert.Contains("ERROR_NSUP_ATTR", e.Message);
        }

        [Fact]
        public void WriteThenReadAcrossSeveralChunks()
        {
            // With a 3-byte buffer, the 11-byte command takes four chunks (3+3+3+2), yet one
            // ReadString must still return it whole.
            _session.ReadBufferSize = 3;
            _session.RawIO.Write("MEAS:VOLT?\n");
            Assert.Equal("MEAS:VOLT?\n", _session.RawIO.ReadString());

            _session.RawIO.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, _session.RawIO.Read());

            _session.RawIO.Write("0123456789");
            // Asking for 2 of the 10 bytes stops on the count, and the next read takes the
            // remaining 8 and ends on END.
            Assert.Equal(new byte[] { (byte)'0', (byte)'1' }, _session.RawIO.Read(2, out ReadStatus status));
            Assert.Equal(ReadStatus.MaximumCountReached, status);
            Assert.Equal("23456789", _session.RawIO.ReadString(100, out status));
            Assert.Equal(ReadStatus.EndReceived, status);
        }

        [Fact]
        public void ReadStopsAtTheTerminationCharacterWhenEnabled()
        {
            _session.TerminationCharacterEnabled = true;
            _session.RawIO.Write("1.5\n2.5");
            // The read stops just after the first newline and keeps it, leaving "2.5" queued for
            // the next read.
            Assert.Equal("1.5\n", _session.RawIO.ReadString(100, out ReadStatus status));
            Assert.Equal(ReadStatus.TerminationCharacterEncountered, status);
            Assert.Equal("2.5", _session.RawIO.ReadString());
        }

        [Fact]
        public void ReadWithNothingToReadTimesOut()
        {
            _session.TimeoutMilliseconds = 50;
            var e = Assert.Throws<IOTimeoutException>(() => _session.RawIO.ReadString());
            Assert.Equal("Timeout occurred, timeout attribute is set to 50 milliseconds.\nOperation: ReadString.\n\nNative VISA error code: ERROR_TMO (-1073807339)", e.Message);
            Assert.Throws<IOTimeoutException>(() => _session.RawIO.Read());
            // All three read forms must time out, including the pointer overload.
            Assert.Throws<IOTimeoutException>(() => ReadIntoPointer(new byte[8]));
        }

        private unsafe void ReadIntoPointer(byte[] buffer)
        {
            // fixed pins the array so the read writes into memory that cannot move, and the count
            // and status are discarded.
            fixed (byte* p = buffer)
                _session.RawIO.Read(p, 0, buffer.Length, out long _, out ReadStatus _);
        }
    }
}
