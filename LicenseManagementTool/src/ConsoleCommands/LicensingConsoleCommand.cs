using System;
using System.IO;
using ManyConsole;
using cytaVio.Licensing;
using cytaVio.Logging;
using cytaVio.LicenseManagementTool.Utilities;

namespace cytaVio.LicenseManagementTool.ConsoleCommands
{
    /// <summary>
    /// Base class of the commands that work through a <see cref="LicenseManager"/>: it holds the options that
    /// supply <see cref="LicenseManager.Create"/>, creates the manager around the command's operation and
    /// reports a failed operation.
    /// </summary>
    internal abstract class LicensingConsoleCommand : ConsoleCommand
    {
        private static readonly DebugLogger Debug
            = Log.Debug(typeof(LicensingConsoleCommand));

        private static readonly Logger Logger
            = new Logger(Debug);

        private const string DefaultTurboActivateDatFileName = "TurboActivate.dat";

        private const string DefaultLicensingStateFileName = "LicensingState.json";

        /// <summary>
        /// The LimeLM product version GUID (required).
        /// </summary>
        protected string ProductVersionGuid { get; private set; }

        /// <summary>
        /// The TurboActivate.dat file of the product version (default: in the working directory).
        /// </summary>
        protected string TurboActivateDatFilePath { get; private set; } = DefaultTurboActivateDatFileName;

        /// <summary>
        /// The JSON licensing state file (default: in the working directory).
        /// </summary>
        protected string LicensingStateFilePath { get; private set; } = DefaultLicensingStateFileName;

        /// <summary>
        /// The product ID of the application (default: empty).
        /// </summary>
        protected string ProductId { get; private set; } = "";

        /// <summary>
        /// The application version (default: empty).
        /// </summary>
        protected string ApplicationVersion { get; private set; } = "";

        /// <summary>
        /// The cytaVio system serial number (default: empty).
        /// </summary>
        protected string SystemSerialNumber { get; private set; } = "";

        /// <summary>
        /// Adds the options that supply <see cref="LicenseManager.Create"/>.
        /// </summary>
        protected void ConfigureCommonOptions()
        {
            this.HasOption(
                "product-version-guid=",
                "Required.  The LimeLM product version {GUID}.",
                value => ProductVersionGuid = value);

            this.HasOption(
                "turboactivate-dat-file=",
                "The product version's TurboActivate.dat file {PATH}.  Default:  "
                    + $"{DefaultTurboActivateDatFileName} in the working directory.",
                value => TurboActivateDatFilePath = value);

            this.HasOption(
                "licensing-state-file=",
                "The JSON file {PATH} in which licensing state is kept.  Default:  "
                    + $"{DefaultLicensingStateFileName} in the working directory.",
                value => LicensingStateFilePath = value);

            this.HasOption(
                "product-id=",
                "The product {ID} of the application.  Default:  empty.",
                value => ProductId = value);

            this.HasOption(
                "application-version=",
                "The {VERSION} of the application, such as 1.2.3b.  Default:  empty.",
                value => ApplicationVersion = value);

            this.HasOption(
                "system-serial-number=",
                "The cytaVio system serial {NUMBER}.  Default:  empty.",
                value => SystemSerialNumber = value);
        }

        /// <summary>
        /// Performs the command's licensing operation with a <see cref="LicenseManager"/> that is created
        /// before and disposed of after it; returns the command's exit code.
        /// </summary>
        protected abstract int PerformLicensingOperation(
            string[] remainingArguments,
            LicenseManagerTaskWrapper licenseManager);

        /// <inheritdoc/>
        public override int Run(string[] remainingArguments)
        {
            if (String.IsNullOrWhiteSpace(ProductVersionGuid))
            {
                Logger.LogWarning(
                    "No LimeLM product version GUID specified (option --product-version-guid=<GUID>)."
                        + "  Cannot perform command.");

                return 1;
            }

            try
            {
                using (var licenseManager
                    = LicenseManagerTaskWrapper.CreateAsync(
                        ProductId,
                        ApplicationVersion,
                        ProductVersionGuid,
                        Path.GetFullPath(TurboActivateDatFilePath),
                        SystemSerialNumber,
                        new JsonFileLicensingStateStorage(LicensingStateFilePath)).Result)
                {
                    return this.PerformLicensingOperation(remainingArguments, licenseManager);
                }
            }
            catch (Exception exception)
            {
                // Operations are awaited through Task.Result, so their errors arrive as AggregateExceptions.
                while (exception is AggregateException aggregateException
                    && aggregateException.InnerExceptions.Count == 1)
                {
                    exception = aggregateException.InnerExceptions[0];
                }

                var licensingException = FindLicensingException(exception);

                if (licensingException != null)
                {
                    Logger.LogException(
                        exception,
                        "Command failed with licensing error code {0}.",
                        licensingException.Code);
                }
                else
                {
                    Logger.LogException(exception, "Command failed.");
                }

                return 1;
            }
        }

        private static LicensingException FindLicensingException(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is LicensingException licensingException)
                {
                    return licensingException;
                }
            }

            return null;
        }
    }
}
