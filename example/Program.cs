// Opens the resource manager, lists the instruments it finds and asks two of them a query.
using Ivi.Visa;
using VelreFen.Visa;

using var rm = new ResourceManager();
Console.WriteLine(rm);
foreach (string name in rm.Find())
    Console.WriteLine("  found " + name);

foreach (string name in new[] { "TCPIP0::localhost::inst0::INSTR", "GPIB0::12::INSTR" })
{
    using var session = (IMessageBasedSession)rm.Open(name);
    session.RawIO.Write("*IDN?\n");
    Console.WriteLine($"{session} answered {session.RawIO.ReadString().TrimEnd()}");
}
