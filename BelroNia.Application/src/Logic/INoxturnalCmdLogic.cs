/*
 * Runs one command string, returning a RecordProgress value and a string list.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.Logic
{
    public interface INoxturnalCmdLogic
    {
        Task<Tuple<RecordProgress,List<string>>> StartProcess(string command);
    }
}
