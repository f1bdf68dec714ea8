/*
 * Reads, saves, deletes, imports and exports Preset rows through IPresetRepository, and each
 * change is saved with IUnitOfWork.CommitAsync. Presets returned for display are built into
 * PresetViewModel together with the full list of stored parameters. Import and Export share the
 * PresetImportModel JSON shape, which holds only Name, Data and Description, so a preset passes
 * through a file without its Id or LastUpdated.
 */
using BelroNia.Application.Exceptions;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using System.Text;
using System.Text.Json;

namespace BelroNia.Application.Services;

public class PresetService : IPresetService
{
    #region Private fields

    private readonly IPresetRepository _presetRepository;
    private readonly IApplicationLogic _applicationLogic;
    private readonly IParameterRepository _parameterRepository;
    private readonly IUnitOfWork _unitOfWork;
    #endregion

    public PresetService(IPresetRepository presetRepository,IParameterRepository parameterRepository, IUnitOfWork unitOfWork,
        IApplicationLogic applicationLogic)
    {
        _presetRepository = presetRepository;
        _applicationLogic = applicationLogic;
        _parameterRepository = parameterRepository;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Both lists are loaded in full, and every view model receives all stored parameters.
    /// </summary>
    public async Task<List<PresetViewModel>> GetPresetList()
    {
        List<Preset> presets = (await _presetRepository.GetAllAsync()).ToList();
        List<Parameter> parameters = (await _parameterRepository.GetAllAsync()).ToList();
        return ListOfPresetsToViewListModels(presets, parameters);
    }
    
    public List<PresetViewModel> ListOfPresetsToViewListModels(List<Preset> presets, List<Parameter> parameters)
    {
        var presetList = new List<PresetViewModel>();
        for (int i = 0; i < presets.Count; i++)
        {
            presetList.Add(new PresetViewModel(presets[i], parameters));
        }

        return presetList;
    }
    /// <summary>
    /// Parses the preset's columns and filters against all stored parameters, as GetPresetList
    /// does.
    /// </summary>
    public async Task<PresetViewModel> GetPresetById(int id)
    {
        var preset = await _presetRepository.GetByIdAsync(id);
        if (preset is null)
        {
            throw new PresetException("No Parameter found for selected Preset");
        }
        return new PresetViewModel(preset, (await _parameterRepository.GetAllAsync()).ToList());
    }

    public async Task<Preset?> GetPresetEntityById(int id)
    {
        return await _presetRepository.GetByIdAsync(id);
    }
    
    /// <summary>
    /// Reads the file through IApplicationLogic and deserializes a PresetImportModel. A JSON
    /// literal null leads to the exception below, and malformed JSON throws from the deserializer.
    /// The import always becomes a new preset with LastUpdated set to the local time, and its Id is
    /// read only after the commit.
    /// </summary>
    public async Task<int> Import(string file)
    {
        var presetImportModel = JsonSerializer.Deserialize<PresetImportModel>(_applicationLogic.OpenAndRead(file));
        if (presetImportModel == null)
        {
            throw new Exception("Preset import is corrupted");
        }

        var preset = new Preset()
        {
            Name = presetImportModel.Name,
            Data = presetImportModel.Data,
            Description = presetImportModel.Description,
            LastUpdated = DateTime.Now,
        };
          await _presetRepository.AddAsync(preset);
          await _unitOfWork.CommitAsync();
          return preset.Id;
    }

    /// <summary>
    /// Returns false when no preset has the id, and true after the preset is removed and the change
    /// committed.
    /// </summary>
    public async Task<bool> Delete(int id)
    {
        var preset = await _presetRepository.GetByIdAsync(id);
        if (preset is null)
        {
            return false;
        }
        _presetRepository.Remove(preset);
        await _unitOfWork.CommitAsync();
        return true;
    }

    /// <summary>
    /// Writes UTF-8 JSON to model.Path, and File.Create overwrites any existing file. An unknown id
    /// returns without writing or reporting anything.
    /// </summary>
    public async Task Export(PresetExportModel model)
    {
        var preset = await _presetRepository.GetByIdAsync(model.Id);
        if (preset == null)
        {
            return;
        }
        var jsonString = JsonSerializer.Serialize(new PresetImportModel()
        {
            Data = preset.Data,
            Name = preset.Name,
            Description = preset.Description
        });
        
        byte[] encodedText = Encoding.UTF8.GetBytes(jsonString);

        using var sourceStream =
            File.Create(model.Path);
        sourceStream.Write(encodedText, 0, encodedText.Length);
    }

    /// <summary>
    /// A null Name throws before any lookup. The preset is looked up by model.Id. With no match, a
    /// new preset built by ToPreset is added. A match gets Name, Description, Data from JSONData
    /// and a fresh LastUpdated. In both cases one commit saves the change and the preset's Id is
    /// returned.
    /// </summary>
    public async Task<int> SaveOrUpdatePreset(PresetModel model)
    {
        if (model.Name == null)
        {
            throw new ArgumentNullException("Name for PresetModel is null");
        }
        
        Preset preset = await _presetRepository.GetByIdAsync(model.Id);
        
        if (preset == null)
        {
            
            preset = model.ToPreset();
            await _presetRepository.AddAsync(preset);
        }
        else
        {
            preset.Name = model.Name;
            preset.Description = model.Description;
            preset.Data = model.JSONData;
            preset.LastUpdated = DateTime.Now;
        }
        
        await _unitOfWork.CommitAsync();

        return preset.Id;
    }
    
    public void Dispose()
    {
       
    }

}
