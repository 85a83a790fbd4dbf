/*
 * Opens RSIB, RSNRP, HiSLIP and socket sessions from a four-entry resources file and checks the
 * typed values their classes derive from attributes: implementation and protocol versions, the
 * HiSLIP flag and a certificate expiry date. For each test, the constructor writes the file before
 * it creates the resource manager, and Dispose closes that manager.
 */
using Ivi.Visa;
using Xunit;

namespace VelreFen.Visa.Tests
{
    public class InterfaceSessionTests : IDisposable
    {
        private readonly ResourceManager _rm;

        public InterfaceSessionTests()
        {
            Instruments.Present(
                "RSIB0::lab-sa::INSTR",
                "RSNRP0::0x0AAD::0x0003::200::INSTR",
                "TCPIP0::lab-scope::hislip0::INSTR",
                "TCPIP0::lab-psu::5025::SOCKET");
            _rm = new ResourceManager();
        }

        public void Dispose()
        {
            _rm.Dispose();
        }

        [Fact]
        public void VersionsAreDecodedFromTheirAttributes()
        {
            using var rsib = (RsibSession)_rm.Open("RSIB0::lab-sa::INSTR");
            Assert.Equal(new Version(5, 8, 0), rsib.RsibImplVersion);

            using var nrp = (RsNrpSession)_rm.Open("RSNRP0::0x0AAD::0x0003::200::INSTR");
            Assert.Equal(new Version(5, 8, 0), nrp.RsNrpImplVersion);

            using var hislip = (TcpipSession)_rm.Open("TCPIP0::lab-scope::hislip0::INSTR");
            Assert.True(hislip.IsHiSLIP);
            Assert.Equal(new Version(1, 0, 0), hislip.HiSLIPProtocolVersion);
        }

        [Theory]
        [InlineData("20230630135540Z")]
        [InlineData("230630135540Z")]
        public void SocketCertificateExpirationDateReadsBothForms(string stamp)
        {
            using var socket = (TcpipSocket)_rm.Open("TCPIP0::lab-psu::5025::SOCKET");
            // Both stamps encode the same instant, one with a four-digit year and one with a
            // two-digit year. The string is written to the attribute as given, and the property
            // must parse either form into the same DateTime of kind Utc.
            socket.SetAttributeString(NativeVisaAttribute.TcpipTlsServerCertificateExpirationDate, stamp);
            DateTime expires = socket.ServerCertificateExpirationDate;
            Assert.Equal(new DateTime(2023, 6, 30, 13, 55, 40, DateTimeKind.Utc), expires);
            Assert.Equal(DateTimeKind.Utc, expires.Kind);
        }
    }
}
