/*
 * Maps the application's entities onto a SQL Server database through Entity Framework Core, taking
 * the connection string named productionDB from configuration. Each entity set is exposed as a
 * DbSet, and OnModelCreating sets the keys, generated ids and unique indexes the database
 * enforces. The repositories and unit of work share one instance of this context, so the changes
 * they queue are written by one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using BelroNia.Domain.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq.Expressions;

namespace BelroNia.Infrastructure.Persistence
{
    public class Context : DbContext
    {


        private readonly IConfiguration _configuration;

        /// <summary>
        /// Returns this same object typed as the base DbContext, for callers that need only the
        /// Entity Framework surface.
        /// </summary>
        public DbContext Instance => this;
        public Context(DbContextOptions<Context> options, IConfiguration configuration) : base(options)
        {
            _configuration = configuration;
        }

        public DbSet<Record> Records { get; set; }
        public DbSet<DataSet> DataSets { get; set; }
        public DbSet<Parameter> Parameters { get; set; }
        public DbSet<SelectedParameter> SelectedParameters { get; set; }
        public DbSet<ParametersValue> ParametersValues { get; set; }
        public DbSet<RecordView> RecordViews { get; set; }
        public DbSet<Report> Reports { get; set; }
        public DbSet<Preset> Presets { get; set; }



        /// <summary>
        /// Save, remove and dispose pass straight to the base implementations and add no behaviour
        /// of their own.
        /// </summary>
        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return base.SaveChangesAsync(cancellationToken);
        }

        public override EntityEntry Remove(object entity)
        {
            return base.Remove(entity);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // Entity Framework calls this while configuring the context, and the SQL Server
            // connection is set here from the productionDB entry, on top of whatever the
            // constructor's options hold.
            options.UseSqlServer(_configuration.GetConnectionString("productionDB"));
        }

        /// <summary>
        /// Metoda odpowiedzialna za transformacje klas z encji dla entity Frameworka
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<DataSet>().HasKey(u => u.Id);
            // Unique indexes like this one make SaveChanges fail with a database update error when
            // two rows share a FolderPath, or, in the ones below, a Name.
            modelBuilder.Entity<DataSet>().HasIndex(u => u.FolderPath).IsUnique(true);
            modelBuilder.Entity<Parameter>().HasKey(m => m.Id);
            modelBuilder.Entity<Parameter>().HasIndex(m => m.Name).IsUnique(true);
            modelBuilder.Entity<Parameter>().Property(f => f.Id).ValueGeneratedOnAdd();
            modelBuilder.Entity<SelectedParameter>().HasKey(m => m.Id);
            modelBuilder.Entity<SelectedParameter>().HasIndex(u => u.Name).IsUnique(true);
            modelBuilder.Entity<SelectedParameter>().Property(f => f.Id).ValueGeneratedOnAdd();
            modelBuilder.Entity<Record>().HasKey(m => m.Id);
            modelBuilder.Entity<Record>().Property(f => f.Id).ValueGeneratedOnAdd();
            // A value row is identified by its parameter and record together, so one record holds
            // at most one value per parameter.
            modelBuilder.Entity<ParametersValue>().HasKey(table => new
            {
                table.ParameterId,
                table.RecordId
            });
            modelBuilder.Entity<ParametersValue>().HasIndex(p => new { p.ParameterId, p.RecordId });

            // Rows are read from the database view RecordView; having no key, they can be queried
            // but are not tracked or saved.
            modelBuilder.Entity<RecordView>().ToView("RecordView").HasNoKey();

            modelBuilder.Entity<Report>().HasKey(m => m.Id);
            modelBuilder.Entity<Report>().HasIndex(u => u.Name).IsUnique(true);
            modelBuilder.Entity<Report>().Property(f => f.Id).ValueGeneratedOnAdd();

            modelBuilder.Entity<Preset>().HasKey(m => m.Id);
            modelBuilder.Entity<Preset>().HasIndex(u => u.Name).IsUnique(true);
            modelBuilder.Entity<Preset>().Property(f => f.Id).ValueGeneratedOnAdd();
        }



    }
}
