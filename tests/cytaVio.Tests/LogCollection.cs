using System;
using System.IO;
using System.Linq;
using cytaVio.Licensing.Internal;
using cytaVio.Licensing.Internal.Fallback;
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
        /// <summary>
        /// Runs the action with the console's output and error streams captured.
        /// </summary>
        public static T CaptureConsole<T>(Func<T> action, out string output, out string error)
        {
            var (outputWriter, errorWriter) = (new StringWriter(), new StringWriter());
            var (originalOutput, originalError) = (Console.Out, Console.Error);
            Console.SetOut(outputWriter);
            Console.SetError(errorWriter);
            try
            {
                return action();
            }
            finally
            {
                Console.SetOut(originalOutput);
                Console.SetError(originalError);
                (output, error) = (outputWriter.ToString(), errorWriter.ToString());
            }
        }

        public static string NewDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "cytaVio.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    /// <summary>
    /// The licence files of one product version GUID under the common application data folder, removed again
    /// (with the folders that did not exist before) when disposed.
    /// </summary>
    internal sealed class LicenceFiles : IDisposable
    {
        public readonly string ProductVersionGuid = Guid.NewGuid().ToString();
        private readonly string[] _paths;
        private readonly bool[] _folderExisted;

        public LicenceFiles()
        {
            _paths = new[]
            {
                LicenseDataFileUtility.GetLicenseKeyStorageFilePath(ProductVersionGuid),
                LicenseDataFileUtility.GetLicenseActivationStorageFilePath(ProductVersionGuid),
                FallbackActivationDataFileUtility.GetFallbackActivationDataFilePath(ProductVersionGuid),
            };
            _folderExisted = _paths.Select(path => Directory.Exists(Path.GetDirectoryName(path))).ToArray();
        }

        public string KeyStorageFile { get { return _paths[0]; } }
        public string ActivationStorageFile { get { return _paths[1]; } }
        public string FallbackActivationDataFile { get { return _paths[2]; } }

        public void Write(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents);
        }

        public void Dispose()
        {
            for (var i = 0; i < _paths.Length; i++)
            {
                var folder = Path.GetDirectoryName(_paths[i]);
                if (!_folderExisted[i] && Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                else if (File.Exists(_paths[i]))
                {
                    File.Delete(_paths[i]);
                }
            }
        }
    }
}
