/*
 * Manages presets through api/Preset: list, fetch one as a view model or as the Preset entity,
 * save or update, export and delete, each forwarded to IPresetService. All actions share one error
 * pattern. The exception goes to IElectronService.HandlingError and Serilog. A sentinel replaces
 * an HTTP error: null for reads, -1 for a save, false for a delete, and no body for export.
 */
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.ViewModels;
using BelroNia.Electron.Services;
using BelroNia.Domain.Entities;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelroNia.Electron.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class PresetController : ControllerBase
    {
        private readonly IPresetService _presetService;
        private readonly IElectronService _electronService;
        public PresetController(IPresetService presetService, IElectronService electronService)
        {
            _presetService = presetService;
            _electronService = electronService;
        }
        [HttpGet]
        public async Task<List<PresetViewModel>> Get()
        {
            try
            {
                return await _presetService.GetPresetList();
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Records Get");
                return null;
            }
        }
        [HttpGet("{id}")]
        public async Task<PresetViewModel> GetById(int id)
        {
            try
            {
                return await _presetService.GetPresetById(id);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Records Get");
                return null;
            }
        }
        /// <summary>
        /// Unlike GetById this returns the Domain entity itself, so the JSON shape follows the
        /// entity class rather than a view model.
        /// </summary>
        [HttpGet("presetData/{id}")]
        public async Task<Preset> PresetData(int id)
        {
            try
            {
                return await _presetService.GetPresetEntityById(id);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Records Get");
                return null;
            }
        }
        [HttpPost]
        public async Task<int> Post([FromBody] PresetModel model)
        {
            try
            {
                // The int from SaveOrUpdatePreset is returned unchanged; the catch below returns
                // -1 to mark a save that threw.
                return await _presetService.SaveOrUpdatePreset(model);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Report Post");
                return -1;
            }
        }
        [HttpPost("ExportPreset")]
        public async Task ExportPreset(PresetExportModel model)
        {
            try
            {
                await _presetService.Export(model);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Report Export");
            }
        }
       
        [HttpDelete("{id}")]
        public async Task<bool> Delete(int id)
        {
            try
            {
                return await _presetService.Delete(id);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Report Delete");
                return false;
            }
        }
    }
}
