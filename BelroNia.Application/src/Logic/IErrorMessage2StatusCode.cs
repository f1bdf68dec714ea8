/*
 * Contract that maps error messages to numeric codes, looks messages up by index, and rewrites
 * messages with a record id.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.Logic
{
    public interface IErrorMessage2StatusCode
    {
        string this[int index] { get; }
        int GetErrorCodeFromMessage(string errorMessage);
        string ConvertErrorMessage(string errorMessage, string recordId);

        string ConvertListOfErrorMessage(List<ErrorMessageModel> model);
    }
}
