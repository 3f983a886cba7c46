// Stand-in for the PNMsoft Sequence runtime, the BPM host that loads this code and cannot run here:
// its engine, workflow definitions, activities, event log and configuration, with only the members that src/ calls.
using PNMsoft.Sequence.Activities;
using PNMsoft.Sequence.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PNMsoft.Sequence
{
    public class Workflow
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public List<Activity> Activities { get; } = new List<Activity>();
    }

    public class WorkflowSpace
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Workflow ActiveWorkflow { get; set; }
        public List<Workflow> Workflows { get; } = new List<Workflow>();
    }

    public interface IWorkflowDefinitionService
    {
        Workflow GetWorkflow(Guid id);
        WorkflowSpace GetWorkflowSpace(Guid id);
        IEnumerable<WorkflowSpace> WorkflowSpaces { get; }
    }

    // The workflow definitions, held in memory as the host fills them.
    public class InMemoryWorkflowDefinitionService : IWorkflowDefinitionService
    {
        public InMemoryWorkflowDefinitionService(IEnumerable<WorkflowSpace> spaces)
        {
            WorkflowSpaces = spaces.ToList();
        }

        public IEnumerable<WorkflowSpace> WorkflowSpaces { get; }

        public Workflow GetWorkflow(Guid id)
        {
            return WorkflowSpaces.SelectMany(s => s.Workflows).FirstOrDefault(w => w.Id == id);
        }

        public WorkflowSpace GetWorkflowSpace(Guid id)
        {
            return WorkflowSpaces.FirstOrDefault(s => s.Id == id);
        }
    }
}

namespace PNMsoft.Sequence.Runtime
{
    public static class WorkflowRuntime
    {
        public static WorkflowEngine Engine { get; } = new WorkflowEngine();
    }

    public class WorkflowEngine
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        // The host's one way to register a service; a later one for the same type replaces it.
        public void AddService<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public T GetService<T>() where T : class
        {
            return services.TryGetValue(typeof(T), out object service) ? (T)service : null;
        }
    }
}

namespace PNMsoft.Sequence.Activities
{
    public abstract class Activity
    {
    }

    public class StoredProcedureActivity : Activity
    {
        public string StoredProcedureName { get; set; }
        public DbDataSourceDefinition DataSource { get; set; }
    }

    public class DataBoundActivity : Activity
    {
        public object DataModel { get; set; }
        public DbDataSourceDefinition DataSource { get; set; }
    }

    public class SubWorkflowActivity : Activity
    {
        public WorkflowReference SubWorkflowRef { get; set; }
    }

    public class WorkflowReference
    {
        public Workflow Workflow { get; set; }
    }

    public class InProcessServiceConsumerActivity : Activity
    {
        public ServiceMethod Method { get; set; }
    }

    public class ServiceMethod
    {
        public string BindingsXml { get; set; }
    }
}

namespace PNMsoft.Sequence.Diagnostics
{
    public static class DiagnosticUtility
    {
        public static EventLogWriter EventLog { get; } = new EventLogWriter();
    }

    // Writes the event log to standard error.
    public class EventLogWriter
    {
        public void LogWarning(string message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public void LogWarning(string message, Exception exception)
        {
            Console.Error.WriteLine("Warning: " + message + exception.Message);
        }

        public void LogError(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }
}

namespace PNMsoft.Sequence.Utility
{
    public static class ConfigUtil
    {
        private static DatabaseConfiguration database;

        // The Sequence database, as the host configures it.
        public static void SetDatabase(DatabaseConfiguration configuration)
        {
            database = configuration;
        }

        public static DatabaseConfiguration GetDatabase()
        {
            return database;
        }
    }

    public class DatabaseConfiguration
    {
        public string ConnectionString { get; set; }
        public string Provider { get; set; }
    }
}
