/*
 * A flat row of record data: dataset, folder and record identifiers, the name and timing fields, a
 * set of nullable double centroid values, and the sync and error state. Most properties are
 * nullable, so values missing from the source stay null rather than defaulting.
 */
using System;

namespace BelroNia.Application.ViewModels;

public partial class RecordWithCentroidModel
{
    public Guid DatasetUniqueId { get; set; }
    public Guid UniqueId { get; set; }
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime? Timestamp { get; set; }
    public int? SampleRate { get; set; }
    public string? ChannelNumber { get; set; }
    public double? DurationSec { get; set; }
    public double? CentroidX { get; set; }
    public double? CentroidY { get; set; }
    public double? CentroidZ { get; set; }
    public double? CentroidHorzAccAvg { get; set; }
    public double? CentroidVertAccAvg { get; set; }
    public double? CentroidVermAccAvg { get; set; }
    public double? CentroidHorzAccPeakAvg { get; set; }
    public double? CentroidVertAccPeakAvg { get; set; }
    public double? CentroidVermAccPeakAvg { get; set; }
    public double? CentroidHorzVelPeakAvg { get; set; }
    public double? CentroidVertVelPeakAvg { get; set; }
    public double? CentroidVermVelPeakAvg { get; set; }
    public DateTime? LastUpdated { get; set; }
    public Guid? FolderUniqueId { get; set; }
    /// <summary>
    /// FullPath has no initializer, so it is null until assigned despite its non-nullable type.
    /// </summary>
    public string FullPath { get; set; }
    public Guid? LegacyDatasetId { get; set; }
    public bool? IsSynced { get; set; }
    public int? ErrorStatus { get; set; }
}
