using Ivi.Visa;
using Xunit;

namespace VelreFen.Visa.Tests
{
    public class EventAndAsyncTests : IDisposable
    {
        /// <summary>
        /// Raw VISA status codes that the tests compare with NativeVisaException.ErrorCode.
        /// AttrEventType is the attribute id read back as an Int32 from native event arguments.
        /// </summary>
        private const int ErrorNotEnabled = unchecked((int)0xBFFF002F);
        private const int ErrorAbort = unchecked((int)0xBFFF0030);
        private const int AttrEventType = 0x3FFF4010;

        private readonly ResourceManager _rm;
        private readonly MessageBasedSession _session;

        public EventAndAsyncTests()
        {
            Instruments.Present("GPIB0::7::INSTR");
            _rm = new ResourceManager();
            _session = (MessageBasedSession)_rm.Open("GPIB0::7::INSTR");
        }

        public void Dispose()
        {
            _session.Dispose();
            _rm.Dispose();
        }

        [Fact]
        public void QueuedEventIsWaitedForByTypeAndByCode()
        {
            // The two queries queue two service-request events. The first wait takes one and
            // reports NotEmpty because the second is still queued. The wait through the int
            // overload then takes the last one and reports Empty.
            _session.EnableEvent(EventType.ServiceRequest);
            _session.RawIO.Write("*OPC?\n");
            _session.RawIO.Write("*OPC?\n");

            _session.RawIO.ReadString();
            VisaEventArgs first = _session.WaitOnEvent(EventType.ServiceRequest, 100, out EventQueueStatus status);
            Assert.Equal((EventType.ServiceRequest, EventQueueStatus.NotEmpty), (first.EventType, status));

            using INativeVisaEventArgs second = _session.WaitOnEvent((int)EventType.ServiceRequest, 100, out status);
            // The int overload returns native event arguments, which must be disposed and which
            // also expose the event's attributes; the event type attribute must equal the code
            // that was waited for.
            Assert.Equal((EventType.ServiceRequest, EventQueueStatus.Empty), (second.EventArgs.EventType, status));
            Assert.Equal((int)EventType.ServiceRequest, second.GetAttributeInt32(AttrEventType));
            // Consumes the second echoed query so that no reply stays pending.
            _session.RawIO.ReadString();
        }

        [Fact]
        public void IntOverloadsRefuseUnknownEventCodesBeforeTheNativeCall()
        {
            // The native library would refuse the code too, but with a NativeVisaException.
            var e = Assert.Throws<VisaException>(() => _session.WaitOnEvent(0x1234, 10));
            // The code is reported in decimal: 0x1234 is 4660.
            Assert.Equal("Event index 4660 not available.", e.Message);
            // EnableEvent refuses a negative code in the same way.
            Assert.Throws<VisaException>(() => _session.EnableEvent(-1));
        }

        [Fact]
        public void WaitingFailsOnADisabledEventAndPastTheTimeout()
        {
            // Waiting before EnableEvent fails in the native call. Once the event is enabled with
            // nothing queued, the 30 ms wait ends in a timeout, and disabling it brings back the
            // first failure.
            var e = Assert.Throws<NativeVisaException>(() => _session.WaitOnEvent(EventType.ServiceRequest, 10));
            Assert.Equal(ErrorNotEnabled, e.ErrorCode);

            _session.EnableEvent(EventType.ServiceRequest);
            var timeout = Assert.Throws<IOTimeoutException>(() => _session.WaitOnEvent(EventType.ServiceRequest, 30));
            Assert.StartsWith("Timeout occurred.\n", timeout.Message);

            _session.DisableEvent(EventType.ServiceRequest);
            Assert.Throws<NativeVisaException>(() => _session.WaitOnEvent(EventType.ServiceRequest, 10));
        }

        [Fact]
        public void ServiceRequestHandlerIsCalledAfterAWriteUntilRemoved()
        {
            // A second session on the same resource. The write below goes through _session, yet
            // the handler sees listener as its sender, so events reach other sessions on the
            // resource. The list is checked straight after Write with no wait, so the handler is
            // expected to have run by the time Write returns.
            using var listener = (MessageBasedSession)_rm.Open("GPIB0::7::INSTR");
            var seen = new List<(object, EventType)>();
            EventHandler<VisaEventArgs> handler = (sender, e) => seen.Add((sender, e.EventType));

            listener.ServiceRequest += handler;
            _session.RawIO.Write("*IDN?\n");
            Assert.Equal(new[] { ((object)listener, EventType.ServiceRequest) }, seen);

            listener.ServiceRequest -= handler;
            _session.RawIO.Write("*IDN?\n");
            Assert.Single(seen);
            // Removing the handler stops the calls but not the data: both echoed queries are read
            // back through listener.
            Assert.Equal("*IDN?\n*IDN?\n", listener.RawIO.ReadString() + listener.RawIO.ReadString());
        }

        [Fact]
        public void BeginWriteAndBeginReadCompleteThroughTheirCallbacks()
        {
            var completed = new List<IVisaAsyncResult>();
            // Counts down the two callbacks, which run on other threads; for the same reason,
            // completed is locked when they add to it.
            var bothDone = new CountdownEvent(2);
            VisaAsyncCallback callback = r => { lock (completed) completed.Add(r); bothDone.Signal(); };

            // EndWrite returns the byte count, 7 for the seven characters of "FETCH?\n". The read
            // then gets that echo into the caller's 32-byte buffer, and the result hands back the
            // same array.
            IVisaAsyncResult write = _session.RawIO.BeginWrite("FETCH?\n", callback, "w");
            Assert.Equal(7, _session.RawIO.EndWrite(write));
            var buffer = new byte[32];
            IVisaAsyncResult read = _session.RawIO.BeginRead(buffer, 0, 32, callback, "r");
            Assert.Equal("FETCH?\n", _session.RawIO.EndReadString(read));
            Assert.Equal(7, read.Count);
            Assert.Same(buffer, read.Buffer);

            // Waits up to 2 s for both callbacks before their states are compared.
            Assert.True(bothDone.Wait(2000));
            // Each callback runs on its job's thread after the job's wait handle is set, so the two
            // may come in either order.
            Assert.Equal(new[] { "r", "w" }, completed.Select(r => (string)r.AsyncState).Order());
        }

        [Fact]
        public void AbortingAPendingReadEndsItWithTheAbortCode()
        {
            // With nothing written, a 16-byte read stays pending until it is aborted. EndRead then
            // throws with the abort code, and a second abort of the same result is refused with
            // ArgumentException.
            IVisaAsyncResult read = _session.RawIO.BeginRead(16);
            _session.RawIO.AbortAsyncOperation(read);
            Assert.True(read.IsAborted);

            var e = Assert.Throws<NativeVisaException>(() => _session.RawIO.EndRead(read));
            Assert.Equal(ErrorAbort, e.ErrorCode);
            Assert.Contains("ERROR_ABORT", e.Message);
            Assert.Throws<ArgumentException>(() => _session.RawIO.AbortAsyncOperation(read));
        }
    }
}
