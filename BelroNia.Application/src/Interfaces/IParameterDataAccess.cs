using BelroNia.Domain.Entities;

namespace BelroNia.Application.Interfaces
{
    public interface IParameterDataAccess
    {
        /// <summary>
        /// This method is for modifying or creating parameter.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="isModifiedCallback">Receives true if a Parameter was created or Modified else false.</param>
        Task ModifyOrCreateParameters(List<Parameter> parameters, Action<bool> isModifiedCallback);

        /// <summary>
        ///  Flush stuf to the database;
        /// </summary>
        /// <returns></returns>
        Task Flush<T>(List<T> listOfItems, string tableName, int commitBatchSize) where T : class;
    }
}
