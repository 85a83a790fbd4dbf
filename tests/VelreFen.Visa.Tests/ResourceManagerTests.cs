/*
 * Checks the resource manager's identity and its Find, FindTcpIpResources, Parse and Open methods
 * against one resources file. The constructor writes that file before each test, and each test
 * then opens its own manager, which reads it. The file holds a comment line, nine resources and
 * one alias. Error codes are raw VISA status values that are compared with
 * NativeVisaException.ErrorCode.
 */
using Ivi.Visa;
using Xunit;

namespace VelreFen.Visa.Tests
{
    public class ResourceManagerTests
    {
        private const int ErrorRsrcNotFound = unchecked((int)0xBFFF0011);
        private const int ErrorInvRsrcName = unchecked((int)0xBFFF0012);

        public ResourceManagerTests()
        {
            // A leading '#' marks a comment line, and "alias = name" defines an alias. After the
            // first resource name, '|'-separated fields carry its LXI details; the tests below
            // read the model "Echo-100" and the host name "lab-dmm" from them.
            Instruments.Present(
                "# test bench",
                "TCPIP0::lab-dmm::inst0::INSTR|VelreFen|Echo-100|100001|1.0.0|VelreFen Echo-100 100001|lab-dmm",
                "TCPIP0::lab-psu::5025::SOCKET",
                "GPIB0::12::INSTR",
                "ASRL1::INSTR",
                "USB0::0x0AAD::0x0123::SN42::INSTR",
                "VXI0::8::INSTR",
                "RSIB0::lab-sa::INSTR",
                "RSNRP0::0x0AAD::0x0003::100::INSTR",
                "sa = RSIB0::lab-sa::INSTR");
        }

        [Fact]
        public void ReportsTheLibraryIdentity()
        {
            using var rm = new ResourceManager();
            Assert.Equal("RallaVan32 VISA stand-in", rm.ManufacturerName);
            Assert.Equal(new Version(5, 8, 0), rm.ImplementationVersion);
            Assert.StartsWith("VISA RM \"RallaVan32 VISA stand-in\", Version \"5.8.0\", RM=", rm.ToString());
        }

        [Fact]
        public void FindMatchesTheExpressionAndFailsWhenNothingMatches()
        {
            using var rm = new ResourceManager();
            // Matching ignores case, supports alternation and character ranges, and returns names
            // in file order. With no pattern, all nine resources are found, while the comment and
            // the alias are left out.
            Assert.Equal(new[] { "TCPIP0::lab-dmm::inst0::INSTR", "TCPIP0::lab-psu::5025::SOCKET" }, rm.Find("tcpip?*"));
            Assert.Equal(new[] { "GPIB0::12::INSTR", "ASRL1::INSTR" }, rm.Find("(GPIB|ASRL)[0-9]::?*"));
            Assert.Equal(9, rm.Find().Count());

            // A pattern that matches nothing is an error, not an empty result.
            var e = Assert.Throws<NativeVisaException>(() => rm.Find("PXI?*"));
            Assert.Equal(ErrorRsrcNotFound, e.ErrorCode);
            Assert.StartsWith("Invalid Resource or the instrument is not available.", e.Message);
        }

        [Fact]
        public void FindTcpIpResourcesPairsEachEntryWithItsLxiDetails()
        {
            using var rm = new ResourceManager();
            // Only the two TCPIP entries match. The first has LXI details in the file, so its info
            // is valid and ToString shows them; the socket has none, so its ToString falls back to
            // the plain VISA form.
            var found = rm.FindTcpIpResources("TCPIP?*", false, false).ToList();

            Assert.Equal(2, found.Count);
            Assert.True(found[0].LxiInfo.IsValid());
            Assert.Equal("Echo-100", found[0].LxiInfo.Model);
            Assert.Equal("lab-dmm", found[0].LxiInfo.HostName);
            Assert.Equal("LXI instrument 'TCPIP0::lab-dmm::inst0::INSTR' VelreFen Echo-100 100001", found[0].ToString());
            Assert.False(found[1].LxiInfo.IsValid());
            Assert.Equal("SOCKET", found[1].ResourceClass);
            Assert.Equal("VISA instrument 'TCPIP0::lab-psu::5025::SOCKET'", found[1].ToString());
        }

        /// <summary>
        /// Each case shows a default being filled in. A missing board number becomes 0,
        /// "tcpip::lab-dmm" gets inst0 and INSTR, and "GPIB2::5::3" keeps secondary address 3 and
        /// gets INSTR. USB and RSNRP ids are written as four upper-case hex digits, so 2733 becomes
        /// 0x0AAD and 0x123 becomes 0x0123. AliasIfExists is empty for names that are not aliases.
        /// </summary>
        [Theory]
        [InlineData("tcpip::lab-dmm", HardwareInterfaceType.Tcp, 0, "INSTR", "TCPIP0::lab-dmm::inst0::INSTR")]
        [InlineData("TCPIP1::lab-psu::5025::SOCKET", HardwareInterfaceType.Tcp, 1, "SOCKET", "TCPIP1::lab-psu::5025::SOCKET")]
        [InlineData("GPIB2::5::3", HardwareInterfaceType.Gpib, 2, "INSTR", "GPIB2::5::3::INSTR")]
        [InlineData("gpib::intfc", HardwareInterfaceType.Gpib, 0, "INTFC", "GPIB0::INTFC")]
        [InlineData("ASRL3", HardwareInterfaceType.Serial, 3, "INSTR", "ASRL3::INSTR")]
        [InlineData("USB::2733::0x123::SN42::1::RAW", HardwareInterfaceType.Usb, 0, "RAW", "USB0::0x0AAD::0x0123::SN42::1::RAW")]
        [InlineData("VXI::8", HardwareInterfaceType.Vxi, 0, "INSTR", "VXI0::8::INSTR")]
        [InlineData("RSNRP::0x0aad::3::100", (HardwareInterfaceType)RsNrpSession.DefinedInterfaceType, 0, "INSTR", "RSNRP0::0x0AAD::0x0003::100::INSTR")]
        public void ParseExpandsEachKindOfName(string name, HardwareInterfaceType type, short number, string resourceClass, string expanded)
        {
            using var rm = new ResourceManager();
            ParseResult parsed = rm.Parse(name);
            Assert.Equal((type, number, resourceClass, expanded, ""),
                (parsed.InterfaceType, parsed.InterfaceNumber, parsed.ResourceClass, parsed.ExpandedUnaliasedName, parsed.AliasIfExists));
        }

        [Fact]
        public void ParseResolvesAliasesAndRefusesBadNames()
        {
            using var rm = new ResourceManager();
            // Alias lookup ignores case: "SA" resolves through the alias "sa", and the alias is
            // reported as written in the file.
            ParseResult parsed = rm.Parse("SA");
            Assert.Equal(("RSIB0::lab-sa::INSTR", "sa"), (parsed.ExpandedUnaliasedName, parsed.AliasIfExists));

            // Rejected names in turn: an unknown interface, GPIB address 31, a non-numeric socket
            // port and a USB name with too few fields.
            foreach (string bad in new[] { "FOO0::1::INSTR", "GPIB0::31::INSTR", "TCPIP0::host::port::SOCKET", "USB0::0x1::INSTR" })
            {
                var e = Assert.Throws<NativeVisaException>(() => rm.Parse(bad));
                Assert.Equal(ErrorInvRsrcName, e.ErrorCode);
                Assert.StartsWith("Invalid Resource name.", e.Message);
            }
        }

        /// <summary>
        /// Each name opens as its own session class. This holds for a GPIB name without a class and
        /// for an alias, which opens as the class of the resource it names.
        /// </summary>
        [Theory]
        [InlineData("TCPIP0::lab-dmm::inst0::INSTR", typeof(TcpipSession))]
        [InlineData("TCPIP0::lab-psu::5025::SOCKET", typeof(TcpipSocket))]
        [InlineData("GPIB0::12", typeof(GpibSession))]
        [InlineData("ASRL1::INSTR", typeof(SerialSession))]
        [InlineData("USB0::0x0AAD::0x0123::SN42::INSTR", typeof(UsbSession))]
        [InlineData("VXI0::8::INSTR", typeof(TcpipSession))]
        [InlineData("sa", typeof(RsibSession))]
        [InlineData("RSNRP0::0x0AAD::0x0003::100::INSTR", typeof(RsNrpSession))]
        public void OpenPicksTheSessionClassOfTheResource(string name, Type sessionType)
        {
            using var rm = new ResourceManager();
            using IVisaSession session = rm.Open(name);
            Assert.IsType(sessionType, session);
        }

        [Fact]
        public void OpenFailsForUnknownAndMissingResources()
        {
            using var rm = new ResourceManager();
            // A name that does not parse fails with InvRsrcName, while a well-formed name that is
            // absent from the file fails with RsrcNotFound.
            Assert.Equal(ErrorInvRsrcName, Assert.Throws<NativeVisaException>(() => rm.Open("NOPE::1")).ErrorCode);
            var e = Assert.Throws<NativeVisaException>(() => rm.Open("GPIB0::13::INSTR"));
            Assert.Equal(ErrorRsrcNotFound, e.ErrorCode);
        }
    }
}
