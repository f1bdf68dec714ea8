/*
 * Moves parameter definitions and values between stored Parameter rows, view models, record
 * headers and ReportParameters_N.xml files. Default parameters come either from the repository or
 * from ReportParameters_1.xml under ParameterListDir. ParametersFromNoxturnalToDatabase first runs
 * a sync of the DefaultData parameter dataset through IRecordLogic, and only after
 * CompletedWithoutErrors imports the XML parameters through CreateParameter. GetParameterValues
 * turns parsed XML entries into ParametersValue rows by matching each label to a stored parameter
 * name, and UpdateParameterValues then either bulk-inserts them or upserts them row by row.
 * Single-row changes are saved with IUnitOfWork.CommitAsync, while bulk inserts and parameter
 * creation go through IParameterDataAccess.
 */
using BelroNia.Domain.Entities;
using Serilog;
using System.Xml.Serialization;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using DataSet = BelroNia.Domain.Entities.DataSet;
using BelroNia.Application.Constants;
using System.Xml;

namespace BelroNia.Application.Services
{
    public class ParameterService : IParameterService
    {
        private readonly IRepository<Parameter> _parameterRepository;
        private readonly IRecordLogic _recordLogic;
        private readonly IParameterValueLogic _parameterValueLogic;
        private readonly IPathConstants _pathConstants;
        private IDbConstants _dbConstants;
        private IParameterDataAccess _parameterDataAccess;
        private IParameterValuesRepository _parameterValuesRepository;
        private IUnitOfWork _unitOfWork;
        private INoxturnalCmdConstants _noxturnalCmdConstants;

        public ParameterService(
            IParameterRepository parameterRepository,
            IParameterValuesRepository parameterValuesRepository,
            IRecordLogic recordLogic, IParameterValueLogic parameterValueLogic,
            IParameterDataAccess parameterDataAccess, IPathConstants pathConstants,
            IDbConstants dbConstants, IUnitOfWork unitOfWork,
            INoxturnalCmdConstants noxturnalCmdConstants)
        {
            _recordLogic = recordLogic;
            _parameterValueLogic = parameterValueLogic;
            _pathConstants = pathConstants;
            _dbConstants = dbConstants;
            _parameterRepository = parameterRepository;
            _parameterDataAccess = parameterDataAccess;
            _parameterValuesRepository = parameterValuesRepository;
            _unitOfWork = unitOfWork;
            _noxturnalCmdConstants = noxturnalCmdConstants;
        }

        /// <summary>
        /// Appends a view model for each header that resolves to a stored parameter and returns the
        /// same list it was given. A header with a non-empty ParameterUniqueId is matched only on
        /// that id, using an ordinal comparison, and other headers are matched on Name. Headers
        /// with no match are skipped. SingleOrDefault throws if two stored parameters share the
        /// matched id or name.
        /// </summary>
        public async Task<List<ParameterViewModel>> GetAllSelectedParameters(List<RecordHeaderModel> headers, List<ParameterViewModel> paramList)
        {
            var allParameters = (await _parameterRepository.GetAllAsync()).ToList();

            for (int i = 0; i < headers.Count; i++)
            {
                Parameter? parameter = null;

                // Check if UniqueId is available
                if (!string.IsNullOrEmpty(headers[i].ParameterUniqueId))
                {
                    // Search for matching UniqueId in parameters
                    parameter = allParameters.SingleOrDefault(m => m.ParameterUniqueId.Equals(headers[i].ParameterUniqueId, StringComparison.Ordinal));
                }
                else
                {
                    // Fall back to matching by Name
                    parameter = allParameters.SingleOrDefault(m => m.Name.Equals(headers[i].Name));
                }


                if (parameter != null)
                {
                    // IsIdentifier is taken from the header, not from the stored parameter.
                    var paramViewModel = new ParameterViewModel(parameter)
                    {
                        IsIdentifier = headers[i].IsIdentifier
                    };

                    paramList.Add(paramViewModel);
                }
            }

            return paramList;
        }

        /// <summary>
        /// Fills the caller's list instead of returning one. For SelectedParameters, only
        /// parameters named by the model's RecordHeaders are added, and any other export type adds
        /// every stored parameter.
        /// </summary>
        public async Task GetAllSelectedParametersForExport(List<ParameterViewModel> paramViewModel, ExportModel model)
        {
            if (model.Type == ExportType.SelectedParameters)
            {
                await GetSelectedParametersFromHeaders(paramViewModel, model);
            }
            else
            {
                var dbParams = (await _parameterRepository.GetAllAsync()).ToList();
                for (int i = 0; i < dbParams.Count; i++)
                {
                    paramViewModel.Add(new ParameterViewModel(dbParams[i]));
                }
            }
        }
        
        /// <summary>
        /// Builds one header per stored parameter and carries the parameter's Type over as
        /// FilterType.
        /// </summary>
        public async Task<List<RecordHeaderModel>> GetAllParametersToRecordHeader()
        {
            var paramList = (await _parameterRepository.GetAllAsync()).ToList();
            var recordHeaderList = new List<RecordHeaderModel>();
            for (int i = 0; i < paramList.Count; i++)
            {
                var paramRecord = new RecordHeaderModel()
                {
                    Name = paramList[i].Name,
                    ParameterUniqueId = paramList[i].ParameterUniqueId,
                    Id = paramList[i].Id,
                    FilterType = paramList[i].Type,
                };
                recordHeaderList.Add(paramRecord);

            }

            return recordHeaderList;
        }
        public async Task GetSelectedParametersFromHeaders(List<ParameterViewModel> paramViewModel, RecordModel model)
        {
            await GetAllSelectedParameters(model.RecordHeaders, paramViewModel);
        }
        /// <summary>
        /// With fromDB false, the list comes from ReportParameters_1.xml in ParameterListDir, and a
        /// missing file makes ReadParameters throw FileNotFoundException.
        /// </summary>
        public async Task<List<ParameterViewModel>> GetDefaultParameters(bool fromDB)
        {
            var paramViewModel = new List<ParameterViewModel>();

            if (fromDB)
            {
                List<Parameter> dbParams = (await _parameterRepository.GetAllAsync()).ToList();
                for (int i = 0; i < dbParams.Count; i++)
                {
                    paramViewModel.Add(new ParameterViewModel(dbParams[i]));
                }
            }
            else
            {
                var parameterFolderPath = _pathConstants.ParameterListDir;
                Log.Information("Default parameter path: " + parameterFolderPath);
                XMLParameters parameters = ReadParameters(parameterFolderPath, 1);
                XMLParametersToParameterViewModel(paramViewModel, parameters);
            }

            return paramViewModel;
        }

        /// <summary>
        /// Gives each XML entry a type. A label equal to SUBJECTID in any letter case gets type 1,
        /// whatever its value. Every other entry takes the Type that ConvertToUnitFromRaw infers
        /// from its raw value string. For example, "subjectId" upper-cases to SUBJECTID and gets 1.
        /// A null label throws when ToUpper is called on it.
        /// </summary>
        public void XMLParametersToParameterViewModel(List<ParameterViewModel> paramViewModel, XMLParameters parameters)
        {
            for (int i = 0; i < parameters.parameters.Count; i++)
            {
                var type = 0; //text
                if (parameters.parameters[i].label.ToUpper().Equals("SUBJECTID"))
                {
                    type = 1; //SUBJECTID is a numeric value, need to be conver to int
                }
                else 
                {
                    type = (int)_parameterValueLogic.ConvertToUnitFromRaw(parameters.parameters[i].value).Type;
                }

                paramViewModel.Add(new ParameterViewModel(parameters.parameters[i], type));

            }
        }

        /// <summary>
        /// An empty input list returns without touching the data layer. Exceptions are logged and
        /// passed on, so callers see a failed save.
        /// </summary>
        public async Task CreateParameter(List<ParameterViewModel> paramsViewModels,Action<bool> isModifiedCallback)
        {
            try
            {
                List<Parameter> parameters = paramsViewModels.ConvertAll(parameterViewModel => parameterViewModel.ToParameter());

                // Check if the list is empty
                if (parameters.Count == 0)
                {
                    return;
                }

                await _parameterDataAccess.ModifyOrCreateParameters(parameters, isModifiedCallback);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Serilog.Log.Error(ex, "Parameter CreateParameter");
                throw;
            }
        }

        /// <summary>
        /// Throws when no parameter has the id; the exception is printed and rethrown. The entity
        /// is marked Modified and committed even when type already equals the stored Type.
        /// </summary>
        public async Task UpdateParameterType(int id, int type)
        {
            try
            {
                Parameter? parameter = await _parameterRepository.GetByIdAsync(id);

                if (parameter == null)
                {
                    throw new System.Exception("Datastore entry not found");
                }

                if (type != parameter.Type)
                {
                    parameter.Type = type;
                }

                _parameterRepository.SetState(parameter, Microsoft.EntityFrameworkCore.EntityState.Modified);
                _parameterRepository.Update(parameter);
                await _unitOfWork.CommitAsync();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Hands the whole list to IParameterDataAccess.Flush, with the list's count as the third
        /// argument.
        /// </summary>
        public async Task InsertBulk<T>(List<T> bulkList, string tableName) where T : class
        {
            await _parameterDataAccess.Flush(bulkList, tableName, bulkList.Count);
        }

        /// <summary>
        /// Reads ReportParameters_{reportIdx}.xml from recordPath, so index 1 in folder X reads
        /// X/ReportParameters_1.xml. Only index 1 checks for the file first and logs it as missing.
        /// For other indexes a missing file still fails, through the FileNotFoundException that
        /// FileMode.Open raises.
        /// </summary>
        public XMLParameters ReadParameters(string recordPath, int reportIdx)
        {
            string reportFile = Path.Combine(recordPath, $"ReportParameters_{reportIdx}.xml");
            if (!File.Exists(reportFile) && reportIdx == 1)
            {
                Log.Error("File not found: " + reportFile);
                throw new FileNotFoundException();
            }

            XmlSerializer? ser = new XmlSerializer(typeof(XMLParameters));

            using (FileStream fs = new FileStream(reportFile, FileMode.Open))
            {

                return (XMLParameters)ser.Deserialize(fs)!;
            }
        }

        /// <summary>
        /// Builds at most one ParametersValue per stored parameter for recordId. Entries that are
        /// null, have an empty value, or have a label that exactly matches no stored parameter name
        /// are dropped. SingleOrDefault throws if two stored parameters share a name.
        /// </summary>
        public async Task<List<ParametersValue>> GetParameterValues(XMLParameters xmlParameters, int recordId)
        {
            var paramValues = new Dictionary<string, ParametersValue>();
            List<Parameter> allParameters = (await _parameterRepository.GetAllAsync()).ToList();
            
            foreach (var param in xmlParameters.parameters)
            {
                if (param is null || string.IsNullOrEmpty(param.value))
                {
                    continue;
                }

                // ConvertToUnitFromRaw supplies the string, numeric and date forms that are copied
                // into the row below. The conversion runs before the name match, so it also runs
                // for entries that are later dropped.
                ParameterTypeModel values = _parameterValueLogic.ConvertToUnitFromRaw(param.value);
                
                var dbParam = allParameters.SingleOrDefault(m => m.Name.Equals(param.label));
                
                if (dbParam is not null)
                {
                    // Rows are keyed by the upper-cased parameter name. A second XML entry with
                    // the same label keeps the first value and only logs an error, so two entries
                    // labelled Weight give one row, taken from the first.
                    if (!paramValues.TryAdd(dbParam.Name.ToUpper(), new ParametersValue()
                    {
                        ParameterId = dbParam!.Id,
                        RecordId = recordId,
                        Value = values.ValueString,
                        ValueNumeric = values.ValueNumeric,
                        ValueDateTime = values.ValueDateTime
                    }))
                    {
                        Log.Error(" Cannot insert duplicate key in object 'dbo.ParametersValues': " + dbParam.Name);
                    }
                }
            }
            return paramValues.Values.ToList();
        }

        /// <summary>
        /// Blocks the calling thread on both steps, and the import starts only after the sync has
        /// finished. Any sync result other than CompletedWithoutErrors, including ScanningInProcess
        /// and Error, ends in an exception.
        /// </summary>
        public void ParametersFromNoxturnalToDatabase()
        {
            Task<SyncResult> parametersOk = GetDefaultParametersFromNoxturnal(true);
            Task.WaitAll(parametersOk);
            if (parametersOk.Result == SyncResult.CompletedWithoutErrors)
            {
                Task.WaitAll(ImportDefaultParametersToDatabase());
            }
            else
            {
                throw new Exception("Could not get parameters");
            }
        }

        /// <summary>
        /// Syncs a DataSet named Parameters that points at DefaultData and uses the configured
        /// dataset id. The completion callback of SyncOneFolder is turned into an awaitable result
        /// through the TaskCompletionSource.
        /// </summary>
        public async Task<SyncResult> GetDefaultParametersFromNoxturnal(bool force)
        {
            TaskCompletionSource<SyncResult> tcs = new TaskCompletionSource<SyncResult>();
            var parameterDataSet = new DataSet();
            var defaultDataPath = _pathConstants.DefaultData;
            parameterDataSet.FolderPath = defaultDataPath;
            parameterDataSet.Name = "Parameters";
            parameterDataSet.Id = _noxturnalCmdConstants.NoxturnalParameterDataset;
            Log.Information("Default data: " + defaultDataPath);
            try
            {
                // The callback clears the loading and process entries that IRecordLogic keeps for
                // this dataset id and for the ParameterListDir folder name. It then completes the
                // source with CompletedWithoutErrors.
                var result = await _recordLogic.SyncOneFolder(parameterDataSet, (_, _) =>
                {
                    Log.Information("Get Parameters from noxturnal complete");
                    var paramFolderpath = Path.GetFileName(_pathConstants.ParameterListDir);
                    _recordLogic.ClearLoadingConfigDictionary(_noxturnalCmdConstants.NoxturnalParameterDataset.ToString());
                    _recordLogic.RemoveFromProcess(paramFolderpath);
                    _recordLogic.RemoveFromFolderDicInRecordManager(_noxturnalCmdConstants.NoxturnalParameterDataset);
                    tcs.TrySetResult(SyncResult.CompletedWithoutErrors);
                });
                // ScanningInProcess is returned at once, without waiting. For any other returned
                // value the method waits until the callback or the catch below sets the source,
                // and TrySetResult keeps whichever comes first.
                if (result == SyncResult.ScanningInProcess)
                {
                    return result;
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex, "ParameterService:SyncOneFolder");
                tcs.TrySetResult(SyncResult.Error);
            }
            return await tcs.Task;
        }

        /// <summary>
        /// Existing rows get Value, ValueNumeric and ValueDateTime updated, and new rows are added
        /// whole. One commit covers the whole list.
        /// </summary>
        public async Task UpdateParameterValueFieldsIfExist(List<ParametersValue> parameterValues)
        {
            // Each item costs one lookup by ParameterId and RecordId. A match has its three value
            // fields overwritten, and an item with no match is added as a new row.
            for (int i = 0; i < parameterValues.Count; i++)
            {
                var paramValues = await _parameterValuesRepository.GetParameterValuesFromParameterIdAndRecordId(parameterValues[i].ParameterId, parameterValues[i].RecordId);
                if (paramValues == null)
                {
                    await _parameterValuesRepository.AddAsync(parameterValues[i]);
                }
                else
                {
                    paramValues.Value = parameterValues[i].Value;
                    paramValues.ValueNumeric = parameterValues[i].ValueNumeric;
                    paramValues.ValueDateTime = parameterValues[i].ValueDateTime;
                }
            }

            await _unitOfWork.CommitAsync();
        }

        /// <summary>
        /// Only the first item's RecordId is checked. If that record has no stored values, the
        /// whole list is bulk-inserted into ParametersValuesTable; otherwise every item goes
        /// through the per-row upsert.
        /// </summary>
        public async Task UpdateParameterValues(List<ParametersValue> parameterValues)
        {
            if (parameterValues.Count == 0)
            {
                return; // Nothing to update
            }

            // Retrieve data from the database
            bool hasValues =
                await _parameterValuesRepository.AnyItemWithRecordId(parameterValues.First().RecordId);

            // Update the database based on the retrieved data
            if (!hasValues)
            {
                await InsertBulk(parameterValues, _dbConstants.ParametersValuesTable);
            }
            else
            {
                await UpdateParameterValueFieldsIfExist(parameterValues);
            }
        }

        /// <summary>
        /// Refreshes FilterType and Name in place on each header whose Id appears in allParameters,
        /// and other headers keep their values. ToDictionary throws ArgumentException if
        /// allParameters holds two entries with the same Id.
        /// </summary>
        public void UpdateHeaders(List<RecordHeaderModel> fromTable, List<RecordHeaderModel> allParameters)
        {
            var dataBaseDictionary = allParameters.ToDictionary(p => p.Id);
            
            foreach (RecordHeaderModel header in fromTable)
            {
                if (dataBaseDictionary.TryGetValue(header.Id, out var param))
                {
                    header.FilterType = param.FilterType;
                    header.Name = param.Name;
                }
            }
        }

        /// <summary>
        /// Always imports from the XML file, not from the repository. The callback passes the data
        /// layer's modified flag on to SetHasParamerterChanged.
        /// </summary>
        public async Task ImportDefaultParametersToDatabase()
        {
            var parameters = await GetDefaultParameters(false);
            Action<bool> callback = (isModified) => { _recordLogic.SetHasParamerterChanged(isModified); };
            await CreateParameter(parameters, callback);
        }

        /// <summary>
        /// Serializes every stored parameter with the default System.Text.Json options.
        /// </summary>
        public async Task<string> ExportParameterConfig()
        {
            var allParameters = (await _parameterRepository.GetAllAsync()).ToList();
            return System.Text.Json.JsonSerializer.Serialize(allParameters);
        }
        
        public void Dispose()
        {

        }
    }
    
    /// <summary>
    /// Maps the root "parameters" element, whose repeated "parameter" children become the list. The
    /// id, label, value and unit child elements of each entry map to XMLParameter.
    /// </summary>
    [XmlRoot("parameters")]
    public class XMLParameters
    {
        [XmlElement("parameter")]
        public List<XMLParameter> parameters { get; set; }
    }
    
    public class XMLParameter
    {
        [XmlElement("id")]
        public string id { get; set; }
        [XmlElement("label")]
        public string label { get; set; }
        [XmlElement("value")]
        public string value { get; set; }
        [XmlElement("unit")]
        public string unit { get; set; }
    }
}
