using BelroNia.Application.Dtos;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Interfaces
{
    public interface IDatastoreRepository : IRepository<DataSet>
    {

        Task<List<DataSet>> GetActiveDatasets();

        /// <summary>
        /// Returns DTOs rather than tracked entities.
        /// </summary>
        Task<List<DataSetDto>> GetFilteredDatasets();

        /// <summary>
        /// Stamps the last run time on the dataset and returns it.
        /// </summary>
        Task<DataSet> UpdateLastRun(Guid id);


        /// <summary>
        /// Get's the Dataset by Id.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DataSet?> GetDatasetById(Guid id);
    }
}
