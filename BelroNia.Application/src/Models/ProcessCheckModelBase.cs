/*
 * Holds the outcome of the startup checks: a set of ProcessCheckErrorType flags, an error text,
 * and version, connection string and first-run details. GetListItemClass turns one flag into a
 * list item class name, and ErrorMessage turns one flag into user text.
 */
using BelroNia.Application.ViewModels;
using System;

namespace BelroNia.Application.Models;

public class ProcessCheckModelBase
{
    public ProcessCheckModelBase()
    {

    }

    /// <summary>
    /// Failures are combined into this value with |, so it can record several of them at once.
    /// </summary>
    public ProcessCheckErrorType Error { get; set; }
    /// <summary>
    /// This property has no initializer, so it is null until assigned; the same applies to the
    /// version and connection string properties.
    /// </summary>
    public string ErrorMessageString { get; set; }

    /// <summary>
    /// Returns "error" when every bit of type is set in Error, and "success" otherwise. For
    /// example, if Error holds DatabaseConnectionError and UserConfig, asking about UserConfig
    /// gives "error".
    /// </summary>
    public string GetListItemClass(ProcessCheckErrorType type)
    {
        if (Error.HasFlag(type))
        {
            return "error";
        }

        return "success";
    }
    /// <summary>
    /// Matches a single exact value; a combination of flags, or any value that has no case, falls
    /// to the default and yields an empty string.
    /// </summary>
    public string ErrorMessage(ProcessCheckErrorType type)
    {
        switch (type)
        {
            case ProcessCheckErrorType.ConnectionStringNotFound:
                {
                    return "Please verify that your connection string is correct";
                }
            case ProcessCheckErrorType.DatabaseConnectionError:
                {
                    return "Cannot connect to Database verify your database connection";
                }
            case ProcessCheckErrorType.HasNotPermissionToDatabasee:
                {
                    return "User has not permission to the database";
                }
            case ProcessCheckErrorType.PresetListError:
                {
                    return "Preset does not exist in the database";
                }
            case ProcessCheckErrorType.UserConfig:
                {
                    return "User config not found";
                }
            case ProcessCheckErrorType.CouldNotGetDefaultParameters:
                {
                    return "No Default parameters";
                }
            case ProcessCheckErrorType.NoParametersFromNoxturnal:
                {
                    return "Could not get parameters from Noxturnal";
                }
            case ProcessCheckErrorType.PresetListMissingDefault:
                {
                    return "Default preset does not exist in the database";
                }
            case ProcessCheckErrorType.NoxturnalCLINotWorking:
                {
                    return "Noxturnal CLI not working";
                }
            case ProcessCheckErrorType.MimimumVersionNotFulfilled:
                {
                    return "The minimum required version of Noxturnal is not satisfied";
                }
            case ProcessCheckErrorType.UnknownError:
                {
                    return "Error is unknown";
                }
                default:
                {
                    return "";
                }
        }

    }

    /// <summary>
    /// Holds the status and output text of the CLI version query, and stays null until set.
    /// </summary>
    public Tuple<RecordProgress, string>? NoxturnalCMDVersion { get; set; }
    public string NoxturnalVersion { get; set; }
    public string ConnectionString { get; set; }
    public bool FirstRun { get; set; }
}
