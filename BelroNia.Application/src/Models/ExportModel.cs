/*
 * An export request that extends RecordModel with a name, selected header ids and names, an output
 * path, the two export kinds and a total row count.
 */
using BelroNia.Application.ViewModels;
using System.Collections.Generic;

namespace BelroNia.Application.Models;

public class ExportModel : RecordModel
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Both header lists are null until set, so readers must check for null before using them.
    /// </summary>
    public List<int>? RecordHeaderIds { get; set; }
    public List<string>? RecordHeaderNames { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public ExportType Type { get; set; }
    public ExportReportType ExportReportType { get; set; }
    public int TotalRowCount { get; set; }
}
