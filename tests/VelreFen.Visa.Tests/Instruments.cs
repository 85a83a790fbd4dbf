using System.Runtime.InteropServices;
using Xunit;

// Every test points the native stand-in at its own resources file through one process-wide
// environment variable, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelreFen.Visa.Tests
{
    /// <summary>
    /// Writes the resources file the RallaVan32 stand-in reads when a resource manager opens.
    /// </summary>
    internal static class Instruments
    {
        // .NET keeps its own copy of the environment on Linux; the stand-in reads the C library's.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public static void Present(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), $"rallavan32-{Guid.NewGuid():N}.txt");
            File.WriteAllLines(path, lines);
            setenv("RALLAVAN32_RESOURCES", path, 1);
        }
    }
}
