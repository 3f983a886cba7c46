// The start: it plays the part of the Sequence host, which loads DataModelSearcherApp and cannot run here, and no more.
// It registers the stand-in engine's services, fills the workflow definitions, points the Sequence database and one named
// connection at the SQL Server stand-in folder shipped beside it (sqlserver/<database>/*.sql), then prints what
// DependenciesFind finds from the root workflow.
using PNMsoft.Sequence;
using PNMsoft.Sequence.Activities;
using PNMsoft.Sequence.Data;
using PNMsoft.Sequence.Data.Modeling;
using PNMsoft.Sequence.Runtime;
using PNMsoft.Sequence.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace DataModelSearcherApp.Example
{
    public static class Program
    {
        public static readonly Guid OrderHandlingId = new Guid("5d0c2a6e-1f47-4b1e-9a63-0c8f5e2b7a11");

        public static void Main()
        {
            Host(Path.Combine(AppContext.BaseDirectory, "sqlserver"), Workflows());

            DependenciesFind find = new DependenciesFind();
            Dictionary<Guid, Dependency> processes = find.Find(OrderHandlingId, true);

            Console.WriteLine("Processes:");
            foreach (Dependency process in processes.Values)
            {
                Console.WriteLine($"  {process.Name} (parent: {process.Parent})");
            }
            Console.WriteLine("SQL dependencies:");
            foreach (SqlDependency dependency in find.SqlDependencies.Values)
            {
                Console.WriteLine($"  {dependency.ConnectionName} {dependency.Database}.{dependency.Schema}.{dependency.Name}: {dependency.Type}, level {dependency.DependencyLevel}, parent {dependency.ParentObject}");
            }
            Console.WriteLine("Scripts:");
            foreach (SqlScript script in find.GetSqlScripts())
            {
                Console.WriteLine($"-- {script.ConnectionName} {script.Database}.{script.Schema}.{script.Name} ({script.Type})");
                Console.WriteLine(script.SQL);
            }
        }

        // What the host has done before it calls DependenciesFind: the Sequence database ("Sequence") and the named
        // connection "ReportingConnection" (database "Reporting"), both on the SQL Server of the folder sqlServer,
        // and the workflow definitions.
        public static void Host(string sqlServer, params WorkflowSpace[] spaces)
        {
            ConfigUtil.SetDatabase(new DatabaseConfiguration { ConnectionString = "Data Source=" + sqlServer + ";Initial Catalog=Sequence", Provider = "System.Data.SqlClient" });
            WorkflowRuntime.Engine.AddService(new[] { new DbConnectionDefinition { Name = "ReportingConnection", ConnectionString = "Data Source=" + sqlServer + ";Initial Catalog=Reporting" } });
            WorkflowRuntime.Engine.AddService<IWorkflowDefinitionService>(new InMemoryWorkflowDefinitionService(spaces));
        }

        // Order Handling runs a procedure, calls Order Approval as a sub-workflow and Invoicing as an in-process service;
        // Order Approval binds a form to an entity model and to a procedure on the named connection.
        public static WorkflowSpace[] Workflows()
        {
            Workflow invoicing = new Workflow { Id = Guid.NewGuid(), Name = "Invoicing", Activities = { Procedure("[dbo].[usp_CreateInvoice]") } };

            EntityModel model = new EntityModel { DefaultContainer = new EntityContainer() };
            model.DefaultContainer.Queries.Add(new EntityQuery { DataSource = new EntityDataSource { Name = new EntityName("Orders"), TypeKind = EntityDataSourceTypeKind.Table, Schema = "dbo", Table = "tblOrders" } });
            Workflow approval = new Workflow { Id = Guid.NewGuid(), Name = "Order Approval" };
            approval.Activities.Add(new DataBoundActivity
            {
                DataModel = new EntityDataModel { EntityModelFactory = new EntityModelFactory(model) },
                DataSource = new DbDataSourceDefinition { Name = "usp_GetSalesReport", CommandText = "usp_GetSalesReport", ConnectionName = "ReportingConnection" }
            });

            Workflow orderHandling = new Workflow { Id = OrderHandlingId, Name = "Order Handling" };
            orderHandling.Activities.Add(Procedure("usp_ProcessOrder"));
            orderHandling.Activities.Add(new SubWorkflowActivity { SubWorkflowRef = new WorkflowReference { Workflow = approval } });
            orderHandling.Activities.Add(new InProcessServiceConsumerActivity { Method = new ServiceMethod { BindingsXml = Bindings("WorkflowName", "\"Invoicing\"") } });

            return new[] { Space(orderHandling), Space(approval), Space(invoicing) };
        }

        public static StoredProcedureActivity Procedure(string name)
        {
            return new StoredProcedureActivity { StoredProcedureName = name, DataSource = new DbDataSourceDefinition { UseDefaultConnection = true } };
        }

        public static WorkflowSpace Space(Workflow workflow)
        {
            return new WorkflowSpace { Id = Guid.NewGuid(), Name = workflow.Name + " Space", ActiveWorkflow = workflow, Workflows = { workflow } };
        }

        // An in-process service call's bindings, in the shape that DependenciesFind walks: the first member names the
        // workflow called (WorkflowId, WorkflowSpaceId, WorkflowSpaceName or WorkflowName), its value an expression.
        public static string Bindings(string member, string value)
        {
            XNamespace ns = "urn:example:bindings";
            XElement members = new XElement(ns + "Members", new XElement(ns + "Member", new XAttribute("Name", member), new XElement(ns + "TypeBinding", new XAttribute("Value", value))));
            return new XElement(ns + "DynamicBindings", new XElement(ns + "TypeBinding", new XElement(ns + "Methods", new XElement(ns + "Method",
                new XElement(ns + "Headers", new XElement(ns + "Header", new XElement(ns + "TypeBinding", members))))))).ToString();
        }
    }
}
