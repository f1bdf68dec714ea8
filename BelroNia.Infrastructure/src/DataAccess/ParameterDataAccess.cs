/*
 * Reconciles an incoming list of parameters with the stored ones and bulk-inserts those not yet
 * stored. ModifyOrCreateParameters loads every stored Parameter once and sorts each incoming item
 * into an update set or an add set, keyed by its upper-cased unique id. It applies type changes to
 * the loaded entities, commits them through the unit of work, then passes new items to Flush.
 * Flush builds a DataTable by reflection from each item's readable simple properties not marked
 * NotMapped and writes it with SqlBulkCopy in batches.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Types;
using BelroNia.Domain.Entities;
using Serilog;
using System.Data;
using System.Reflection;

namespace BelroNia.Infrastructure.DataAccess
{
    public class ParameterDataAccess : IParameterDataAccess
    {
        private IRepository<Parameter> _parameterRepository;
        private IUnitOfWork _unitOfWork;
        private string _connectionString;

        public ParameterDataAccess(IRepository<Parameter> parameterRepository, IUnitOfWork unitOfWork,
            IApplicationLogic applicationLogic)
        {
            _parameterRepository = parameterRepository;
            _unitOfWork = unitOfWork;
            _connectionString = applicationLogic.GetConnectionString;
        }

        #region ModifyOrCreateParameters

        /// <summary>
        /// Incoming items without a ParameterUniqueId are ignored, and stored parameters are
        /// matched by unique id ignoring case. SingleOrDefault throws if two stored parameters
        /// match the same id or, in the name branch, the same name. isModifiedCallback gets true
        /// for each update found, but not for additions. Any exception is logged and rethrown.
        /// </summary>
        public async Task ModifyOrCreateParameters(List<Parameter> parameters, Action<bool> isModifiedCallback)
        {
            try
            {
                bool isModified = false;
                Dictionary<string, Parameter> updateToDatabase = new Dictionary<string, Parameter>();
                Dictionary<string, Parameter> addToDatabase = new Dictionary<string, Parameter>();
                var dbParameters = _parameterRepository.GetAllQueryable().ToList();

                foreach (var parameter in parameters)
                {
                    if (!string.IsNullOrEmpty(parameter.ParameterUniqueId))
                    {
                        var dbParameter = dbParameters.SingleOrDefault(m => m.ParameterUniqueId is not null && m.ParameterUniqueId.ToUpper().Equals(parameter.ParameterUniqueId.ToUpper(), StringComparison.CurrentCulture));

                        // Only one branch applies per item. A stored type of NONE adopts the
                        // incoming type. Otherwise a differing name is replaced. An id that is not
                        // stored but whose name is stored, ignoring case, updates that entry's
                        // type. Anything else is new. A NONE-typed entry with a new name therefore
                        // keeps its old name.
                        if (dbParameter is not null && dbParameter.Type == (int)UnitType.NONE && dbParameter.Type != parameter.Type)
                        {
                            isModified = true;
                            isModifiedCallback.Invoke(true);
                            dbParameter.Type = parameter.Type;
                            // Keys are upper-cased, so ids differing only in case count once and
                            // TryAdd keeps the first.
                            updateToDatabase.TryAdd(parameter.ParameterUniqueId.ToUpper(), parameter);
                        }
                        else if (dbParameter is not null && dbParameter.Name != parameter.Name)
                        {
                            isModified = true;
                            isModifiedCallback.Invoke(true);
                            dbParameter.Name = parameter.Name;
                            updateToDatabase.TryAdd(parameter.ParameterUniqueId.ToUpper(), parameter);
                        }
                        else if (dbParameter is null && dbParameters.Any(m => m.Name.ToUpper().Equals(
                                     parameter.Name.ToUpper(), StringComparison.CurrentCulture)))
                        {
                            dbParameter = 
                                dbParameters.SingleOrDefault(
                                    m => m.Name.ToUpper().Equals(parameter.Name.ToUpper(), StringComparison.CurrentCulture));
                            isModified = true;
                            isModifiedCallback.Invoke(true);
                            dbParameter.Type = parameter.Type;
                            updateToDatabase.TryAdd(parameter.ParameterUniqueId.ToUpper(), parameter);
                           
                        }
                        else if (dbParameter is null)
                        {
                            isModified = true;
                            // A second new item with the same upper-cased id is logged and
                            // dropped.
                            if (!addToDatabase.TryAdd(parameter.ParameterUniqueId.ToUpper(), parameter))
                                Log.Information("Can not add the duplicate key value for " + parameter.ParameterUniqueId);
                        }
                    }
                }

                // Returns before any database write when every item matched with nothing to
                // change.
                if (!isModified) 
                    return;

                if (updateToDatabase.Count > 0)
                {

                    #region Update Data in Database

                    foreach (var parameter in updateToDatabase.Values.ToList())
                    {
                        // Looks the item up again with a case-sensitive id comparison, then by
                        // exact name. A name match copies the incoming unique id onto the stored
                        // entry, and an item matching neither is skipped.
                        var dbParameter = dbParameters.SingleOrDefault(m =>
                            m.ParameterUniqueId != null && m.ParameterUniqueId.Equals(parameter.ParameterUniqueId));

                        if (dbParameter is null)
                        {
                            dbParameter = dbParameters.SingleOrDefault(m => m.Name.Equals(parameter.Name));

                            if (dbParameter is null)
                            {
                                continue;
                            }
                            else
                            {
                                dbParameter.ParameterUniqueId = parameter.ParameterUniqueId;
                            }
                        }

                        // The type changes only when it differs and the stored type is not STRING,
                        // and only then is the entity marked Modified.
                        if (dbParameter.Type != parameter.Type && dbParameter.Type != (int)UnitType.STRING)
                        {
                            dbParameter.Type = parameter.Type;
                            _parameterRepository.SetState(dbParameter, EntityState.Modified);
                        }
                    }

                    // One commit covers every update in the loop.
                    await _unitOfWork.CommitAsync();

                    #endregion
                }

                if (addToDatabase.Count > 0)
                {
                    #region Add Data to Database

                    // The batch size equals the item count, so all new parameters go in a single
                    // bulk copy.
                    await Flush(addToDatabase.Values.ToList(), "Parameters", addToDatabase.Count);

                    #endregion
                }

            }
            catch (Exception exception)
            {
                Log.Error(exception.Message);
                throw;
            }
        }

        #endregion

        #region SqlBulk
        /// <summary>
        /// Columns come from the first item, so the list must not be empty. Rows are written
        /// whenever recordCount reaches commitBatchSize and once more for any remainder; for
        /// example, 7 items with a batch size of 3 are written as 3, 3 and 1.
        /// </summary>
        public async Task Flush<T>(List<T> listOfItems, string tableName, int commitBatchSize) where T : class
        {
            var dataTable = new DataTable(tableName);

            InitializeStructures(listOfItems[0], dataTable);

            var recordCount = 0;

            foreach (var item in listOfItems)
            {
                PopulateDataTable(item, dataTable, ref recordCount);

                if (recordCount >= commitBatchSize)
                {
                    await WriteToDatabase(tableName, dataTable);
                    dataTable.Clear();
                    recordCount = 0;
                }
            }

            if (recordCount > 0)
            {
                await WriteToDatabase(tableName, dataTable);
                dataTable.Clear();
                recordCount = 0;
            }
        }

        private async Task WriteToDatabase(string tableName, DataTable dataTable)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                // Each batch opens its own connection. TableLock locks the table for the copy,
                // FireTriggers runs insert triggers, and UseInternalTransaction commits each batch
                // on its own, so a failure in a later batch leaves earlier batches in place.
                using (var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.UseInternalTransaction, null))
                {
                    bulkCopy.DestinationTableName = tableName;
                    bulkCopy.BulkCopyTimeout = 300; // It's good to have a timeout for long-running operations

                    // With no column mappings, SqlBulkCopy matches DataTable columns to the
                    // table's columns by position, so the property order must follow the table's
                    // column order.
                    await bulkCopy.WriteToServerAsync(dataTable);

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Adds one column for each readable property not marked NotMapped whose type, with
        /// Nullable unwrapped, is primitive, decimal, string or DateTime; all other properties are
        /// left out.
        /// </summary>
        private void InitializeStructures<T>(T obj, DataTable dataTable) where T : class
        {
            PropertyInfo[] properties = obj.GetType().GetProperties();

            foreach (PropertyInfo property in properties)
            {
                if (property.CanRead &&
                    !property.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute), true).Any())
                {
                    Type propertyType = property.PropertyType;
                    Type underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

                    if (underlyingType.IsPrimitive || underlyingType == typeof(decimal) || underlyingType == typeof(string) || underlyingType == typeof(DateTime))
                    {
                        dataTable.Columns.Add(property.Name, underlyingType);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same property filter in the same order as InitializeStructures, so index
        /// walks the columns in step. A null value is stored as DBNull.
        /// </summary>
        private void PopulateDataTable<T>(T item, DataTable dataTable, ref int recordCount) where T : class
        {
            DataRow row = dataTable.NewRow();
            int index = 0;

            PropertyInfo[] properties = item.GetType().GetProperties();

            foreach (PropertyInfo property in properties)
            {
                if (property.CanRead &&
                    !property.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute), true).Any())
                {
                    Type propertyType = property.PropertyType;
                    Type underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

                    if (underlyingType.IsPrimitive || underlyingType == typeof(decimal) || underlyingType == typeof(string) || underlyingType == typeof(DateTime))
                    {
                        row[index] = property.GetValue(item) ?? DBNull.Value;

                        index++;
                    }
                }
            }

            dataTable.Rows.Add(row);
            recordCount++;
        }

        #endregion
    }
}
