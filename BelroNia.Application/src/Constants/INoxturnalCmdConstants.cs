using System.Globalization;

namespace BelroNia.Application.Constants
{
    /// <summary>
    /// This file contains all the string constant for the NOXTURNAL.cmd script.
    /// </summary>
    public interface INoxturnalCmdConstants
    {
        public string Help { get; }

        public string MinimumRequiredVersion { get; }

        public CultureInfo CurrentCultureInfo { get; }

        public int DatastoreFolderSearchTimeOut { get; }

        /// <summary>
        /// Guid of the dataset that holds the scoring tool's parameters.
        /// </summary>
        public Guid NoxturnalParameterDataset { get; }
    }
}
