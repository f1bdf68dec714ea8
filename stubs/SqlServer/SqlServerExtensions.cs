// Stand-in for SQL Server (the EF Core SQL Server provider) over PostgreSQL: UseSqlServer hands
// the context to Npgsql's provider, with the names lower-cased (as the T-SQL side meets them),
// SQL Server column types, identity annotations and T-SQL in migrations mapped to PostgreSQL's.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations.Operations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        /// <summary>
        /// The migrations' snapshot is in SQL Server's form, which a PostgreSQL model never
        /// equals, so EF's pending-model-changes check is left out here.
        /// </summary>
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string? connectionString)
        {
            optionsBuilder.UseNpgsql(SqlConnectionStringBuilder.ToNpgsql(connectionString), o => o.MigrationsHistoryTable("__efmigrationshistory"))
                .ReplaceService<ISqlGenerationHelper, SqlServerNames>()
                .ReplaceService<IRelationalTypeMappingSource, SqlServerTypeMappingSource>()
                .ReplaceService<IMigrationsSqlGenerator, SqlServerMigrationsSqlGenerator>()
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
            return optionsBuilder;
        }
    }

    public static class SqlServerModelBuilderExtensions
    {
        public static ModelBuilder UseIdentityColumns(this ModelBuilder modelBuilder, long seed = 1, int increment = 1)
            => modelBuilder.UseIdentityByDefaultColumns();
    }

    public static class SqlServerPropertyBuilderExtensions
    {
        public static PropertyBuilder UseIdentityColumn(this PropertyBuilder propertyBuilder, long seed = 1, int increment = 1)
            => propertyBuilder.UseIdentityByDefaultColumn();
    }

    /// <summary>
    /// Every name EF writes is lower-case, as PostgreSQL folds the T-SQL side's names.
    /// </summary>
    internal sealed class SqlServerNames : NpgsqlSqlGenerationHelper
    {
        public SqlServerNames(RelationalSqlGenerationHelperDependencies dependencies) : base(dependencies) { }

        public override string DelimitIdentifier(string identifier) => base.DelimitIdentifier(identifier.ToLowerInvariant());

        public override void DelimitIdentifier(StringBuilder builder, string identifier) => base.DelimitIdentifier(builder, identifier.ToLowerInvariant());
    }

    /// <summary>
    /// Column types written in SQL Server's names ([Column(TypeName = "nvarchar(500)")], the
    /// snapshot's) resolve to PostgreSQL's.
    /// </summary>
    internal sealed class SqlServerTypeMappingSource : NpgsqlTypeMappingSource
    {
        public SqlServerTypeMappingSource(TypeMappingSourceDependencies dependencies, RelationalTypeMappingSourceDependencies relationalDependencies,
            ISqlGenerationHelper sqlGenerationHelper, INpgsqlSingletonOptions options) : base(dependencies, relationalDependencies, sqlGenerationHelper, options) { }

        protected override RelationalTypeMapping? FindMapping(in RelationalTypeMappingInfo mappingInfo)
        {
            if (mappingInfo.StoreTypeName is { } name && TSql.StoreType(name) is var type && type != name)
            {
                var open = type.IndexOf('(');
                return base.FindMapping(mappingInfo with { StoreTypeName = type, StoreTypeNameBase = open < 0 ? type : type[..open] });
            }
            return base.FindMapping(mappingInfo);
        }
    }

    /// <summary>
    /// Migrations as the SQL Server provider writes them: column types and SqlServer:Identity
    /// become PostgreSQL's and index filters and Sql operations are translated from T-SQL.
    /// </summary>
    internal sealed class SqlServerMigrationsSqlGenerator : NpgsqlMigrationsSqlGenerator
    {
        private static readonly Regex SerialSequence = new(@"pg_get_serial_sequence\('[^']*', '[^']*'\)");

        public SqlServerMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies, INpgsqlSingletonOptions options) : base(dependencies, options) { }

        public override IReadOnlyList<MigrationCommand> Generate(IReadOnlyList<MigrationOperation> operations, IModel? model = null, MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
        {
            foreach (var operation in operations)
            {
                var columns = operation switch
                {
                    CreateTableOperation create => create.Columns.Cast<ColumnOperation>(),
                    AlterColumnOperation alter => new ColumnOperation[] { alter, alter.OldColumn },
                    ColumnOperation column => new[] { column },
                    _ => Array.Empty<ColumnOperation>()
                };
                foreach (var column in columns)
                {
                    column.ColumnType = column.ColumnType is null ? null : TSql.StoreType(column.ColumnType);
                    if (column.FindAnnotation("SqlServer:Identity") is not null)
                    {
                        column.RemoveAnnotation("SqlServer:Identity");
                        column["Npgsql:ValueGenerationStrategy"] = NpgsqlValueGenerationStrategy.IdentityByDefaultColumn;
                    }
                }
                if (operation is CreateIndexOperation { Filter: { } filter } index)
                {
                    index.Filter = TSql.Translate(filter);
                }
                if (operation is SqlOperation sql)
                {
                    sql.Sql = TSql.MigrationSql(sql.Sql);
                }
            }
            // Npgsql moves the identity past seeded ids with pg_get_serial_sequence('t', 'Id'): the
            // column name in that literal is lower-cased as well.
            return base.Generate(operations, model, options).Select(c => !c.CommandText.Contains("pg_get_serial_sequence") ? c
                : new MigrationCommand(Dependencies.CommandBuilderFactory.Create().Append(SerialSequence.Replace(c.CommandText, m => m.Value.ToLowerInvariant())).Build(),
                    Dependencies.CurrentContext.Context, Dependencies.Logger, c.TransactionSuppressed)).ToList();
        }

        // Database names keep their case (SqlServerNames lower-cases the rest).
        protected override void Generate(NpgsqlCreateDatabaseOperation operation, IModel? model, MigrationCommandListBuilder builder)
            => builder.Append("CREATE DATABASE ").Append(TSql.Quote(operation.Name)).AppendLine(";").EndCommand(suppressTransaction: true);

        public override void Generate(NpgsqlDropDatabaseOperation operation, IModel? model, MigrationCommandListBuilder builder)
            => builder.Append("DROP DATABASE ").Append(TSql.Quote(operation.Name)).AppendLine(" WITH (FORCE);").EndCommand(suppressTransaction: true);
    }
}
