using DataModelSearcherApp.Example;
using PNMsoft.Sequence;
using PNMsoft.Sequence.Activities;
using PNMsoft.Sequence.Data;
using PNMsoft.Sequence.Data.Modeling;
using PNMsoft.Sequence.DataAnnotations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The tests fill the one process-wide engine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataModelSearcherApp.Tests
{
    public class DependenciesFindTests
    {
        /// <summary>
        /// The folder that the connection strings give as Data Source. Both the Sequence and the
        /// Reporting databases are looked up under it.
        /// </summary>
        public static readonly string SqlServer = Path.Combine(AppContext.BaseDirectory, "sqlserver");

        // The host's part, then Find from the root.
        private static DependenciesFind Find(string sqlServer, Guid root, params WorkflowSpace[] spaces)
        {
            Program.Host(sqlServer, spaces);
            DependenciesFind find = new DependenciesFind();
            // The processes that Find returns are dropped here. Callers read SqlDependencies and
            // GetSqlScripts from this same instance after Find has run.
            find.Find(root, true);
            return find;
        }

        [Fact]
        public void FindGivesTheProcessTreeWithParentsAndOnlyTheRootWhenNotRecursive()
        {
            Workflow last = new Workflow { Id = Guid.NewGuid(), Name = "Last" };
            Workflow leaf = new Workflow { Id = Guid.NewGuid(), Name = "Leaf" };
            leaf.Activities.Add(new SubWorkflowActivity { SubWorkflowRef = new WorkflowReference { Workflow = last } });
            Workflow middle = new Workflow { Id = Guid.NewGuid(), Name = "Middle" };
            middle.Activities.Add(new InProcessServiceConsumerActivity { Method = new ServiceMethod { BindingsXml = Program.Bindings("WorkflowName", "\"Leaf\"") } });
            Workflow root = new Workflow { Id = Guid.NewGuid(), Name = "Root" };
            root.Activities.Add(new SubWorkflowActivity { SubWorkflowRef = new WorkflowReference { Workflow = middle } });
            // Each workflow gets its own space, and all four are registered, so every link in the
            // chain can be looked up by the definition service.
            Program.Host(SqlServer, Program.Space(root), Program.Space(middle), Program.Space(leaf), Program.Space(last));

            // The chain uses both kinds of link: Root to Middle by sub-workflow, Middle to Leaf by
            // a service call bound by WorkflowName, and Leaf to Last by sub-workflow. The root is
            // its own parent ("Root<Root"), and each other process names the one that reached it.
            Assert.Equal(new[] { "Root<Root", "Middle<Root", "Leaf<Middle", "Last<Leaf" }, new DependenciesFind().Find(root.Id, true).Values.Select(p => p.Name + "<" + p.Parent));
            // Without recursion, only the root itself is returned, and its links are not followed.
            Assert.Equal(new[] { "Root" }, new DependenciesFind().Find(root.Id, false).Values.Select(p => p.Name));
            // An id that no registered workflow has gives an empty dictionary, not an exception.
            Assert.Empty(new DependenciesFind().Find(Guid.NewGuid(), true));
        }

        [Theory]
        [InlineData("WorkflowId")]
        [InlineData("WorkflowSpaceId")]
        [InlineData("WorkflowSpaceName")]
        [InlineData("WorkflowName")]
        public void AServiceCallFindsTheWorkflowThatItsBindingNames(string member)
        {
            Workflow called = new Workflow { Id = Guid.NewGuid(), Name = "Called" };
            WorkflowSpace space = Program.Space(called);
            // Builds the binding value for each member. WorkflowId and WorkflowSpaceId take a
            // ToGuid("...") expression of the id. WorkflowSpaceName takes the quoted space name,
            // which is "Called Space" as Program.Space builds it. WorkflowName takes the quoted
            // "Called".
            string bound = member == "WorkflowId" ? "ToGuid(\"" + called.Id + "\")"
                : member == "WorkflowSpaceId" ? "ToGuid(\"" + space.Id + "\")"
                : member == "WorkflowSpaceName" ? "\"" + space.Name + "\"" : "\"Called\"";
            Workflow caller = new Workflow { Id = Guid.NewGuid(), Name = "Caller" };
            caller.Activities.Add(new InProcessServiceConsumerActivity { Method = new ServiceMethod { BindingsXml = Program.Bindings(member, bound) } });
            // The called workflow's space is registered next to the caller's, so a lookup by space
            // id or space name can reach its active workflow.
            Program.Host(SqlServer, Program.Space(caller), space);

            Assert.Equal(new[] { "Caller<Caller", "Called<Caller" }, new DependenciesFind().Find(caller.Id, true).Values.Select(p => p.Name + "<" + p.Parent));
        }

        [Fact]
        public void FindWalksEachObjectsDependenciesOnItsOwnConnection()
        {
            Program.Host(SqlServer, Program.Workflows());
            DependenciesFind find = new DependenciesFind();
            Dictionary<Guid, Dependency> processes = find.Find(Program.OrderHandlingId, true);
            SpecialDictionary dependencies = find.SqlDependencies;

            // Each process holds what its own activities name.
            Assert.Equal(new[] { "usp_processorder", "dbo.tblorders usp_getsalesreport", "dbo.usp_createinvoice" }, processes.Values.Select(p => string.Join(" ", p.SqlDependencies.Keys)));

            // Keys are lower case. Objects on the default connection start at the database
            // ("sequence."), while those on the named connection are led by the connection name.
            // Tables, views and functions reached only through other objects appear as well. The
            // keys are sorted ordinally, so the check does not depend on dictionary order.
            Assert.Equal(new[]
            {
                "reportingconnection.reporting.dbo.tblsales", "reportingconnection.reporting.dbo.usp_getsalesreport",
                "sequence.dbo.fnordertotal", "sequence.dbo.tblcustomers", "sequence.dbo.tblinvoices", "sequence.dbo.tblorders",
                "sequence.dbo.usp_createinvoice", "sequence.dbo.usp_processorder", "sequence.dbo.vwordersummary"
            }, dependencies.Keys.OrderBy(k => k, StringComparer.Ordinal));
            SqlDependency view = dependencies["sequence.dbo.vwordersummary"];
            // The procedure an activity names is level 1, so the view it uses is level 2, with the
            // procedure as parent in its original case. The default connection is reported as
            // "(Local)".
            Assert.Equal(("View", 2, "usp_ProcessOrder", "(Local)"), (view.Type, view.DependencyLevel, view.ParentObject, view.ConnectionName));
            SqlDependency table = dependencies["sequence.dbo.tblcustomers"];
            // One level deeper, the table that the view joins is level 3, with the view as its
            // parent.
            Assert.Equal(("Table", 3, "vwOrderSummary"), (table.Type, table.DependencyLevel, table.ParentObject));
            Assert.Equal("UserDefinedFunction", dependencies["sequence.dbo.fnordertotal"].Type);
            SqlDependency report = dependencies["reportingconnection.reporting.dbo.usp_getsalesreport"];
            // The named connection's procedure starts again at level 1. Its Database is Reporting,
            // the Initial Catalog of that connection's string.
            Assert.Equal(("StoredProcedure", 1, "ReportingConnection", "Reporting"), (report.Type, report.DependencyLevel, report.ConnectionName, report.Database));
        }

        [Fact]
        public void ScriptsCreateOrAlterEachProcedureViewAndFunctionReached()
        {
            var scripts = Find(SqlServer, Program.OrderHandlingId, Program.Workflows()).GetSqlScripts();

            // Tables that were reached, such as tblOrders and tblCustomers, get no script. Names
            // keep their original case.
            Assert.Equal(new[] { "fnOrderTotal", "usp_CreateInvoice", "usp_GetSalesReport", "usp_ProcessOrder", "vwOrderSummary" }, scripts.Select(s => s.Name).OrderBy(n => n, StringComparer.Ordinal));
            string view = scripts.Single(s => s.Name == "vwOrderSummary").SQL;
            // Carriage returns are removed so that the check holds whatever line endings the .sql
            // files have.
            Assert.StartsWith("CREATE OR ALTER VIEW dbo.vwOrderSummary\nAS\n", view.Replace("\r", ""));
            Assert.Contains("JOIN dbo.tblCustomers c ON c.CustomerId = o.CustomerId", view);
            // The script also carries the extended-property statement that names the view and
            // CreationDate.
            Assert.Contains("@level1type = 'VIEW', @level1name = 'vwOrderSummary',\n @name = 'CreationDate'", view.Replace("\r", ""));
        }

        /// <summary>
        /// Used as the model's ContextType; its EntityImport attribute names the alias "x" of the
        /// imported model.
        /// </summary>
        [EntityImport(Alias = "x")]
        private class ImportingContext
        {
        }

        [Fact]
        public void QueriesOfAnImportedModelAreCollected()
        {
            EntityModel model = new EntityModel { ContextType = typeof(ImportingContext), DefaultContainer = new EntityContainer() };
            EntityContainer imported = new EntityContainer();
            imported.Queries.Add(new EntityQuery { DataSource = new EntityDataSource { Name = new EntityName("x:Invoices"), TypeKind = EntityDataSourceTypeKind.Command } });
            // The imported container is registered under "ref:" plus the alias. Its query
            // "x:Invoices" has the local name Invoices, which matches the data-source key added
            // below.
            model.Containers.Add("ref:x", imported);
            EntityDataModel dataModel = new EntityDataModel { EntityModelFactory = new EntityModelFactory(model) };
            // The default container is empty and the activity has no DataSource, so
            // usp_CreateInvoice can be reached only through this command text of the imported
            // query.
            dataModel.DataSources.Add("Invoices", new DbDataSourceDefinition { CommandText = "usp_CreateInvoice" });
            Workflow workflow = new Workflow { Id = Guid.NewGuid(), Name = "Importer" };
            workflow.Activities.Add(new DataBoundActivity { DataModel = dataModel });

            DependenciesFind find = Find(SqlServer, workflow.Id, Program.Space(workflow));

            Assert.Equal("StoredProcedure", find.SqlDependencies["sequence.dbo.usp_createinvoice"].Type);
            Assert.Contains(find.GetSqlScripts(), s => s.Name == "usp_CreateInvoice");
        }

        // A name is [[database.]schema.]name; the database part is the connection's.
        [Theory]
        [InlineData("usp_Missing", "sequence.dbo.object not found - usp_missing")]
        [InlineData("sales.usp_Missing", "sequence.sales.object not found - usp_missing")]
        [InlineData("Sequence.sales.usp_Missing", "sequence.sales.object not found - usp_missing")]
        public void ANameThatNoObjectHoldsIsNotFoundUnderItsSchema(string procedure, string key)
        {
            // Program.Procedure uses the default connection, so the Sequence database applies. In
            // the data above, an unqualified name gets dbo, and a leading "Sequence." database
            // part is dropped.
            Workflow workflow = new Workflow { Id = Guid.NewGuid(), Name = "Missing", Activities = { Program.Procedure(procedure) } };

            DependenciesFind find = Find(SqlServer, workflow.Id, Program.Space(workflow));

            // The missing object gives exactly one entry, with the key form
            // "<database>.<schema>.object not found - <name>".
            Assert.Equal(new[] { key }, find.SqlDependencies.Keys);
            Assert.Equal("UnresolvedEntity", find.SqlDependencies[key].Type);
            Assert.Empty(find.GetSqlScripts());
        }

        [Fact]
        public void AConnectionNamedInParenthesesIsTheSequenceDatabase()
        {
            Workflow workflow = new Workflow { Id = Guid.NewGuid(), Name = "Local" };
            // "(Sequence)" is given as the connection name instead of UseDefaultConnection. The
            // test expects the object to be resolved against the Sequence database all the same.
            workflow.Activities.Add(new StoredProcedureActivity { StoredProcedureName = "usp_CreateInvoice", DataSource = new DbDataSourceDefinition { ConnectionName = "(Sequence)" } });

            DependenciesFind find = Find(SqlServer, workflow.Id, Program.Space(workflow));

            Assert.Equal("StoredProcedure", find.SqlDependencies["sequence.dbo.usp_createinvoice"].Type);
            Assert.Contains(find.GetSqlScripts(), s => s.Name == "usp_CreateInvoice");
        }

        [Fact]
        public void AServerThatCannotBeReachedLeavesItsObjectsUnresolved()
        {
            Workflow workflow = new Workflow { Id = Guid.NewGuid(), Name = "Offline", Activities = { Program.Procedure("usp_ProcessOrder") } };

            // The Data Source points at a folder that does not exist, so the server cannot be
            // reached.
            DependenciesFind find = Find(Path.Combine(SqlServer, "no such server"), workflow.Id, Program.Space(workflow));

            Assert.Equal(new[] { "sequence.dbo.usp_processorder" }, find.SqlDependencies.Keys);
            // Find does not throw. The object is still recorded under its usual key, but as
            // UnresolvedEntity.
            Assert.Equal("UnresolvedEntity", find.SqlDependencies["sequence.dbo.usp_processorder"].Type);
            Assert.Empty(find.GetSqlScripts());
        }
    }
}
