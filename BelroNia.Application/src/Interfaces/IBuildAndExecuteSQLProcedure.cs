/*
 * Runs a named stored procedure with name-value parameters and hands the reader and a flag to a
 * callback, synchronously or asynchronously.
 */
using System.Data.Common;

namespace BelroNia.Application.Interfaces
{
    public interface IBuildAndExecuteSQLProcedure
    {
        void ExecuteProcedure(Action<DbDataReader, bool> readerCallback, string procedure, Dictionary<string, object> sqlParameters);

        Task ExecutePivotProcedureAsync(Action<DbDataReader, bool> readerCallback, string procedure, Dictionary<string, object> sqlParameters);
    }
}
