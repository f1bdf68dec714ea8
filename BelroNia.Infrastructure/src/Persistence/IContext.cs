/*
 * Exposes the Entity Framework Core sets for each domain entity, plus Remove, SaveChangesAsync and
 * Dispose. Instance gives the underlying DbContext for any call this interface does not list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using BelroNia.Domain.Entities;


namespace BelroNia.Infrastructure.Persistence
{
    public interface IContext
    {

        DbContext Instance { get; }
        DbSet<Record> Records { get; set; }
        DbSet<Domain.Entities.DataSet> DataSets { get; set; }
        DbSet<Parameter> Parameters { get; set; }
        DbSet<SelectedParameter> SelectedParameters { get; set; }
        DbSet<ParametersValue> ParametersValues { get; set; }
        DbSet<RecordView> RecordViews { get; set; }
        DbSet<Report> Reports { get; set; }
        DbSet<Preset> Presets { get; set; }
        EntityEntry Remove(object entity);
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
        void Dispose();
    }
}
