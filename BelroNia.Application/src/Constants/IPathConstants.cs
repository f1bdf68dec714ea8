/*
 * Exposes each application location as a read-only string property, so code that needs a path
 * depends on this contract rather than on how the path is computed.
 */
namespace BelroNia.Application.Constants
{
    public interface IPathConstants
    {
        string ProgramDataBelroNia { get; }

        string ConfigFile { get; }

        string DefaultParameterDir { get; }

        string CommonApplicationBelroNia { get; }

        string ParameterListDir { get; }

        string DefaultData { get; }

        string OriginalDefaultData { get; }

        string DocumentsPath { get; }

        string AppDataRoamingPath { get; }

        string SharedFolder { get; }

        string GetInstallPathForBelroNia { get; }
    }
}
