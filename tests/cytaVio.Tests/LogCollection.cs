using System;
using System.IO;
using Xunit;

namespace cytaVio.Tests
{
    /// <summary>
    /// Tests that set the global log options, the console or the licence files run one at a time.
    /// </summary>
    [CollectionDefinition("Log", DisableParallelization = true)]
    public class LogCollection
    {
    }

    internal static class TestFiles
    {
        public static string NewDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "cytaVio.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
