/*
 * Supplies fixed command settings through read-only properties, several of which build a new
 * object on every read.
 */
using System.Globalization;


namespace BelroNia.Application.Constants
{
    public class NoxturnalCmdConstants : INoxturnalCmdConstants
    {
        public readonly string CultureInfoUsed = "de-de";
        public string Help { get { return "help"; } }

        public string MinimumRequiredVersion { get { return "6.3.1.34323"; } }

        /// <summary>
        /// Creates a fresh CultureInfo from CultureInfoUsed on each access, so two reads give
        /// separate instances.
        /// </summary>
        public CultureInfo CurrentCultureInfo { get { return new CultureInfo(CultureInfoUsed); } }

        public Guid NoxturnalParameterDataset { get { return new Guid("1FCFEA8A-57F5-4F77-8B43-BDE3FF209D5D"); } }

        public int DatastoreFolderSearchTimeOut { get { return 3000; } }
    }
}
