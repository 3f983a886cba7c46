// Stand-in for the PNMsoft Sequence runtime, the BPM host that loads this code and cannot run here:
// its data sources, named connections, SqlClient data provider and entity data models, with only the members that src/ calls.
using PNMsoft.Sequence.Runtime;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace PNMsoft.Sequence.Data
{
    public class DbDataSourceDefinition
    {
        public string Name { get; set; }
        public string CommandText { get; set; }
        public string ConnectionName { get; set; }
        public bool UseDefaultConnection { get; set; }
    }

    public class DbConnectionDefinition
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }

        public static DbConnectionDefinition GetConnection(SystemDataManager manager, string name)
        {
            return manager.Connections.FirstOrDefault(c => c.Name == name);
        }
    }

    public class SystemDataManager
    {
        public SystemDataManager(WorkflowEngine engine)
        {
            Connections = engine.GetService<DbConnectionDefinition[]>() ?? new DbConnectionDefinition[0];
        }

        // The named connections that the host registered with the engine.
        public DbConnectionDefinition[] Connections { get; }
    }

    public static class DataProviderFactory
    {
        // SqlClient is the one provider here, whatever name the configuration gives.
        public static DataProvider Create(string provider, string connectionString)
        {
            return new DataProvider(connectionString);
        }
    }

    public class DataProvider
    {
        private readonly string connectionString;

        public DataProvider(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DbCommand CreateSqlStringCommand(string text)
        {
            return new SqlCommand(text, new SqlConnection(connectionString));
        }

        public DbDataReader ExecuteReader(DbCommand command)
        {
            command.Connection.Open();
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }
    }
}

namespace PNMsoft.Sequence.Data.Modeling
{
    public interface IEntityModelWorkspace
    {
    }

    public class EntityDataModel
    {
        public EntityModelFactory EntityModelFactory { get; set; }
        public Dictionary<string, DbDataSourceDefinition> DataSources { get; } = new Dictionary<string, DbDataSourceDefinition>();
    }

    // Gives the model that the host defined; nothing in it needs the workspace here.
    public class EntityModelFactory
    {
        private readonly EntityModel model;

        public EntityModelFactory(EntityModel model)
        {
            this.model = model;
        }

        public EntityModel GetModel(IEntityModelWorkspace workspace)
        {
            return model;
        }
    }

    public class EntityModel
    {
        public EntityContainer DefaultContainer { get; set; }
        public Dictionary<string, EntityContainer> Containers { get; } = new Dictionary<string, EntityContainer>();

        // The type whose [EntityImport] attributes name the models that this one imports.
        public Type ContextType { get; set; }

        public EntityContainer GetContainer(string name)
        {
            Containers.TryGetValue(name, out EntityContainer container);
            return container;
        }
    }

    public class EntityContainer
    {
        public List<EntityQuery> Queries { get; } = new List<EntityQuery>();
    }

    public class EntityQuery
    {
        public EntityDataSource DataSource { get; set; }
    }

    public enum EntityDataSourceTypeKind
    {
        Table,
        Command
    }

    public class EntityDataSource
    {
        public EntityName Name { get; set; }
        public EntityDataSourceTypeKind TypeKind { get; set; }
        public string Schema { get; set; }
        public string Table { get; set; }
        public string Database { get; set; }
    }

    // A data source's name, "alias:name" where it comes from an imported model.
    public class EntityName
    {
        private readonly string name;

        public EntityName(string name)
        {
            this.name = name;
        }

        public string LocalName
        {
            get { return name.Substring(name.LastIndexOf(':') + 1); }
        }

        public static implicit operator string(EntityName entityName)
        {
            return entityName?.name;
        }
    }
}

namespace PNMsoft.Sequence.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EntityImportAttribute : Attribute
    {
        public string Alias { get; set; }
    }
}
