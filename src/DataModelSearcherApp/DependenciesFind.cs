/*
 * Finds which workflow definitions a starting workflow reaches, and which database objects their
 * activities use, then produces creation scripts for those objects. CheckProcess runs first: it
 * recurses through sub-workflow and in-process service calls, records each workflow in
 * ProcessesList, and adds the object names that CheckSQLDependencies finds to
 * SequenceSqlDependencies. GetSQLDependencies then resolves each collected name through an
 * SmoObjectsSearch cached per connection and database, and fills FullSQLDependencies. Finally
 * GetSqlScript reuses those cached searchers to turn resolved entries into SqlScript records. The
 * remaining classes are plain records, plus a list that loads itself from the configured database.
 */
using PNMsoft.Sequence;
using PNMsoft.Sequence.Activities;
using PNMsoft.Sequence.Data;
using PNMsoft.Sequence.Data.Modeling;
using PNMsoft.Sequence.DataAnnotations;
using PNMsoft.Sequence.Diagnostics;
using PNMsoft.Sequence.Runtime;
using PNMsoft.Sequence.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DataModelSearcherApp
{
    public class DependenciesFind
    {

        /// <summary>
        /// Workflows visited so far, keyed by id. CheckProcess also uses it as the recursion guard,
        /// so a workflow reached twice or through a cycle is scanned only once. Find returns this
        /// same dictionary, which is never cleared between calls.
        /// </summary>
        Dictionary<Guid, Dependency> ProcessesList;
        /// <summary>
        /// Resolved from the running engine when the instance is constructed, so creating a
        /// DependenciesFind needs the engine to be available.
        /// </summary>
        IWorkflowDefinitionService definitionService = WorkflowRuntime.Engine.GetService<IWorkflowDefinitionService>();
        /// <summary>
        /// Resolved database objects for the current Find call, keyed by unique name. Find
        /// recreates it, so it is null until Find has run.
        /// </summary>
        SpecialDictionary FullSQLDependencies;
        /// <summary>
        /// Object names taken from activities in every visited workflow, keyed by the name as
        /// written in the activity. This is the input to the resolution stage, and it keeps its
        /// entries across calls to Find.
        /// </summary>
        SpecialDictionary SequenceSqlDependencies = new SpecialDictionary();
        /// <summary>
        /// Controls whether CheckProcess follows sub-workflow and service-consumer activities into
        /// other workflows. The constructor sets it to true; Find(Guid, bool) overwrites it.
        /// </summary>
        bool RecursiveFind;
        /// <summary>
        /// Scripts produced by Find. Repeated calls on one instance append to this list.
        /// </summary>
        List<SqlScript> SqlScripts = new List<SqlScript>();

        /// <summary>
        /// SmoObjectsSearch instances keyed by "connectionName.database". A null value records a
        /// connection whose searcher could not be created, so that connection is not tried again.
        /// </summary>
        Dictionary<string, SmoObjectsSearch> smoObjects;

        IEntityModelWorkspace workspace = WorkflowRuntime.Engine.GetService<IEntityModelWorkspace>();

        public DependenciesFind()
        {
            ProcessesList = new Dictionary<Guid, Dependency>();
            RecursiveFind = true;
            smoObjects = new Dictionary<string, SmoObjectsSearch>();
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see later additions.
        /// </summary>
        public List<SqlScript> GetSqlScripts()
        {
            return SqlScripts;
        }

        public string SqlScript { get; set; }

        /// <summary>
        /// The flag stays on the instance, so later calls to Find(Guid) keep using it.
        /// </summary>
        public Dictionary<Guid, Dependency> Find(Guid workflowId, bool recursive)
        {
            this.RecursiveFind = recursive;
            return Find(workflowId);
        }

        /// <summary>
        /// Runs the three stages in order: process walk, object resolution, then scripting. Each
        /// stage reads the state the previous one filled.
        /// </summary>
        public Dictionary<Guid, Dependency> Find(Guid workflowId)
        {

            string TimeStamp = DateTime.Now.ToString();


            // If the id is unknown, no workflow is scanned, but the later stages still run over
            // whatever earlier calls left in SequenceSqlDependencies.
            Workflow workflow = definitionService.GetWorkflow(workflowId);
            if (workflow != null)
            {
                CheckProcess(workflow.Id, workflow.Name);
            }

            // Created fresh here, before resolution, because GetSQLDependencies checks it to skip
            // objects that are already resolved.
            FullSQLDependencies = new SpecialDictionary();




            // Orders by connection, then Type descending, then level descending, then name, so
            // names from one connection are resolved together and in a repeatable order.
            foreach (KeyValuePair<string, SqlDependency> dep in SequenceSqlDependencies.OrderBy(s => s.Value.ConnectionName).ThenByDescending(s => s.Value.Type).
                  ThenByDescending(s => s.Value.DependencyLevel).ThenBy(s => s.Value.Name))
            {

                // Passes an empty parent and level 0, so the searcher is asked for objects at
                // level 1.
                GetSQLDependencies(dep.Value, "", "", 0);
            }

            SqlScript script = null;

            // Only entries marked ShouldScript are scripted. The ordering matches the resolution
            // loop, so SqlScripts comes out grouped by connection, with higher Type strings and
            // higher dependency levels first.
            foreach (KeyValuePair<string, SqlDependency> dep in FullSQLDependencies.Where(s => s.Value.ShouldScript).OrderBy(s => s.Value.ConnectionName).ThenByDescending(s => s.Value.Type).
                ThenByDescending(s => s.Value.DependencyLevel).ThenBy(s => s.Value.Name))
            {
                // Unresolved placeholders have no usable searcher, so no script is requested for
                // them.
                if (dep.Value.Type != "UnresolvedEntity")
                {
                    string SQL = GetSqlScript(dep.Value, TimeStamp);
                    // A null or empty script from the searcher is dropped instead of being added
                    // as an empty record.
                    if (!string.IsNullOrEmpty(SQL))
                    {
                        script = new SqlScript();
                        script.SQL = SQL;
                        script.Database = dep.Value.Database;
                        script.ConnectionName = dep.Value.ConnectionName;
                        script.Type = dep.Value.Type;
                        script.Name = dep.Value.Name;
                        script.Schema = dep.Value.Schema;

                        SqlScripts.Add(script);
                    }
                }
            }

            return ProcessesList;
        }


        /// <summary>
        /// Adds to sqlDependencies the database object names that one activity refers to. Stored
        /// procedure activities give their cleaned procedure name. Data-bound activities give table
        /// and command sources from their entity model and its imported containers, plus the
        /// activity's own data source name and command text. Each branch catches its own
        /// exceptions, so a failure part way keeps the entries already added and the walk moves on
        /// to the next activity.
        /// </summary>
        private void CheckSQLDependencies(Activity activity, SpecialDictionary sqlDependencies)
        {

            if (activity is StoredProcedureActivity)
            {

                try
                {
                    StoredProcedureActivity a = (StoredProcedureActivity)activity;
                    string connectionName;
                    DbDataSourceDefinition DataSource = a.DataSource;
                    // The default connection is stored as "", which GetSQLDependencies maps to the
                    // engine's configured database.
                    if (DataSource.UseDefaultConnection == true)
                    {
                        connectionName = "";
                    }
                    else
                    {
                        connectionName = DataSource.ConnectionName;
                    }

                    // CleanSPName lowercases and strips brackets and quotes, so "[dbo].[MyProc]"
                    // becomes "dbo.myproc" and differently quoted spellings share one key.
                    string StoredProcedureName = CleanSPName(a.StoredProcedureName);
                    sqlDependencies.AddUnique(StoredProcedureName, new SqlDependency(StoredProcedureName, connectionName));


                }
                catch (Exception ex)
                {

                }
            }
            else if (activity is DataBoundActivity)
            {
                try
                {
                    // Only entity data models are examined here. Any other model skips straight to
                    // the activity's own data source below.
                    EntityDataModel dataModel = ((DataBoundActivity)activity).DataModel as EntityDataModel;
                    if (dataModel != null)
                    {
                        try
                        {
                            // A failure building the model is caught by the outer handler, which
                            // skips the model and imported containers but still reaches the
                            // activity's own data source.
                            EntityModel model = dataModel.EntityModelFactory.GetModel(workspace);
                            try
                            {
                                EntityContainer container = model.DefaultContainer;
                                // Scans the model's default container. The imported containers are
                                // scanned separately below.
                                foreach (EntityQuery query in container.Queries)
                                {
                                    // Queries without a named data source are skipped in both
                                    // container scans.
                                    if (!string.IsNullOrEmpty(query.DataSource.Name))
                                    {
                                        // Builds "schema.table", or just the table when there is
                                        // no schema. For example, Schema "sales" and Table
                                        // "Orders" give "sales.Orders". These names are not
                                        // lowercased, unlike procedure names. The second argument
                                        // is the source's Database value, where the stored
                                        // procedure branch passes a connection name.
                                        if (query.DataSource.TypeKind == EntityDataSourceTypeKind.Table)
                                        {
                                            string tmpDependecy = string.Empty;
                                            if (!string.IsNullOrEmpty(query.DataSource.Schema))
                                            {
                                                tmpDependecy = query.DataSource.Schema + ".";
                                            }
                                            tmpDependecy += query.DataSource.Table;

                                            sqlDependencies.AddUnique(tmpDependecy, new SqlDependency(tmpDependecy, query.DataSource.Database));

                                        }
                                        // Command sources are looked up in the model's data source
                                        // definitions by local name, and their command text
                                        // becomes the dependency name.
                                        if (query.DataSource.TypeKind == EntityDataSourceTypeKind.Command)
                                        {

                                            string tmpDependecy = ((DbDataSourceDefinition)dataModel.DataSources[query.DataSource.Name.LocalName]).CommandText;
                                            sqlDependencies.AddUnique(tmpDependecy, new SqlDependency(tmpDependecy, query.DataSource.Database));
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }


                            // Each import with an alias maps to a container named "ref:" plus the
                            // alias, for example alias "crm" gives "ref:crm". These containers are
                            // scanned the same way as the default container.
                            foreach (EntityImportAttribute imp in model.ContextType.GetCustomAttributes(typeof(EntityImportAttribute), true))
                            {
                                if (!string.IsNullOrEmpty(imp.Alias))
                                {
                                    try
                                    {
                                        string containerName = "ref:" + imp.Alias;
                                        EntityContainer container = model.GetContainer(containerName);
                                        if (container != null)
                                        {
                                            foreach (EntityQuery query in container.Queries)
                                            {
                                                if (!string.IsNullOrEmpty(query.DataSource.Name))
                                                {
                                                    if (query.DataSource.TypeKind == EntityDataSourceTypeKind.Table)
                                                    {
                                                        string tmpDependecy = string.Empty;
                                                        if (!string.IsNullOrEmpty(query.DataSource.Schema))
                                                        {
                                                            tmpDependecy = query.DataSource.Schema + ".";
                                                        }

                                                        tmpDependecy += query.DataSource.Table;
                                                        if (!sqlDependencies.ContainsKey(tmpDependecy))
                                                        {
                                                            sqlDependencies.AddUnique(tmpDependecy, new SqlDependency(tmpDependecy, query.DataSource.Database));
                                                        }

                                                    }
                                                    if (query.DataSource.TypeKind == EntityDataSourceTypeKind.Command)
                                                    {
                                                        if (!sqlDependencies.ContainsKey(query.DataSource.Name))
                                                        {
                                                            string tmpDependecy = ((DbDataSourceDefinition)dataModel.DataSources[query.DataSource.Name.LocalName]).CommandText;
                                                            sqlDependencies.AddUnique(tmpDependecy, new SqlDependency(tmpDependecy, query.DataSource.Database));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }


                    // Reached for every data-bound activity, whether or not it had an entity
                    // model.
                    DbDataSourceDefinition dataSource = ((DataBoundActivity)activity).DataSource;
                    if (dataSource != null)
                    {
                        string connectionName;
                        if (dataSource.UseDefaultConnection == true)
                        {
                            connectionName = "";
                        }
                        else
                        {
                            connectionName = dataSource.ConnectionName;
                        }
                        if (!string.IsNullOrEmpty(dataSource.Name))
                        {
                            sqlDependencies.AddUnique(dataSource.Name, new SqlDependency(dataSource.Name, connectionName));
                        }
                        // The command text is added as a separate entry only when it is non-empty
                        // and differs from the source name, which avoids a duplicate when the two
                        // are the same.
                        if (dataSource.Name != dataSource.CommandText && !string.IsNullOrEmpty(dataSource.CommandText))
                        {
                            sqlDependencies.AddUnique(dataSource.CommandText, new SqlDependency(dataSource.CommandText, connectionName));
                        }
                    }


                }
                catch (Exception ex)
                {

                }

            }
        }

        /// <summary>
        /// Scans one workflow and, when RecursiveFind is set, the workflows it calls. The workflow
        /// is added to ProcessesList before any recursion, which is what stops cycles. Parent holds
        /// the name of the referring workflow; for the root, Find passes the root's own name.
        /// </summary>
        private void CheckProcess(Guid ProcessId, string Parent)
        {
            if (!ProcessesList.ContainsKey(ProcessId))
            {
                Workflow workflow = definitionService.GetWorkflow(ProcessId);
                string workflowName = workflow.Name;
                ProcessesList.Add(ProcessId, new Dependency(ProcessId, workflow.Name, Parent, workflow.CreatedAt, workflow.UpdatedAt));

                // One dictionary per workflow, shared by all of its activities, so it grows as the
                // activities are scanned.
                SpecialDictionary sqlDependencies = new SpecialDictionary();

                foreach (Activity activity in workflow.Activities)
                {



                    CheckSQLDependencies(activity, sqlDependencies);
                    // Copies the whole per-workflow dictionary after each activity, so entries
                    // from earlier activities are passed to AddUnique again on every iteration.
                    foreach (KeyValuePair<string, SqlDependency> dep in sqlDependencies)
                    {
                        SequenceSqlDependencies.AddUnique(dep.Key, dep.Value);
                    }

                    // Stores the same dictionary reference, so the Dependency sees entries added
                    // by later activities too.
                    if (sqlDependencies.Count() > 0)
                    {
                        ProcessesList[ProcessId].SqlDependencies = sqlDependencies;
                    }

                    // A direct sub-workflow reference recurses with this workflow's name as the
                    // parent.
                    if (RecursiveFind && activity is SubWorkflowActivity)
                    {
                        SubWorkflowActivity subWorkflow = (SubWorkflowActivity)activity;
                        if (subWorkflow.SubWorkflowRef != null && subWorkflow.SubWorkflowRef.Workflow != null)
                        {
                            Guid subworkflowId = subWorkflow.SubWorkflowRef.Workflow.Id;
                            CheckProcess(subworkflowId, workflowName);
                        }
                    }

                    // Service-consumer activities name their target inside their bindings XML. The
                    // first Member's Name attribute chooses how its TypeBinding value is read: as
                    // a workflow space id, a workflow id, a space name or a workflow name. Any
                    // parse or lookup failure is written to the event log, and the walk continues
                    // with the next activity.
                    if (RecursiveFind && activity is InProcessServiceConsumerActivity)
                    {
                        Guid subworkflowId = Guid.Empty;
                        InProcessServiceConsumerActivity serviceConsumer = (InProcessServiceConsumerActivity)activity;
                        string BindingsXml = serviceConsumer.Method.BindingsXml;
                        try
                        {
                            using (StringReader reader = new StringReader(BindingsXml))
                            {
                                XDocument doc = XDocument.Load(reader);
                                XNamespace ns = doc.Root.GetDefaultNamespace();
                                XElement members = GetElement(doc, ns);
                                if (members != null)
                                {
                                    IEnumerable<XElement> ownElements = members.Elements(ns + "Member");
                                    if (ownElements.Count() > 0)
                                    {
                                        XElement header = ownElements.FirstOrDefault();
                                        XElement typebinding = header.Element(ns + "TypeBinding");
                                        // XAttribute.ToString returns the whole attribute, such as
                                        // Value="x", so CleanString strips the attribute name, the
                                        // equals sign and the quotes to leave x. The result is
                                        // lowercase.
                                        string workflowGuid = CleanString(typebinding.Attribute("Value").ToString());
                                        if (header.Attribute("Name").Value == "WorkflowSpaceId")
                                        {
                                            // Space and name lookups pass on the active or first
                                            // matching workflow's id, or Guid.Empty when the
                                            // lookup fails.
                                            subworkflowId = GetActiveWorkflowGuidFromSpace(new Guid(workflowGuid));
                                            CheckProcess(subworkflowId, workflowName);
                                        }
                                        if (header.Attribute("Name").Value == "WorkflowId")
                                        {
                                            CheckProcess(new Guid(workflowGuid), workflowName);
                                        }
                                        if (header.Attribute("Name").Value == "WorkflowSpaceName")
                                        {
                                            subworkflowId = GetActiveWorkflowGuidFromSpaceName(workflowGuid);
                                            CheckProcess(subworkflowId, workflowName);
                                        }
                                        if (header.Attribute("Name").Value == "WorkflowName")
                                        {
                                            subworkflowId = GetActiveWorkflowGuidFromWorkflowName(workflowGuid);
                                            CheckProcess(subworkflowId, workflowName);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DiagnosticUtility.EventLog.LogError(ex.ToString());
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Splits the name on its last dot and takes the name, plus the schema as the segment just
        /// before that dot. For example, "sales.orders" gives schema "sales" and name "orders";
        /// "db.sales.orders" also gives "sales"; "orders" gives schema "dbo". A name that begins
        /// with its only dot, such as ".orders", has pos 0 and is kept whole with schema "dbo".
        /// </summary>
        public void GetSQLDependencies(SqlDependency inSqlDependency, string parent, string parentDatabase, int level)
        {
            string StoreObjectName = inSqlDependency.Name;
            string connectionName = inSqlDependency.ConnectionName;


            string database;
            string localConnectionString;

            int pos = StoreObjectName.LastIndexOf(".");
            string StoreProcedureName;
            string StoreProcedureSchema;
            if (pos > 0)
            {
                StoreProcedureName = StoreObjectName.Substring(pos + 1);
                int posSchema = StoreObjectName.Substring(0, pos).LastIndexOf(".");
                if (posSchema > 0)
                    StoreProcedureSchema = StoreObjectName.Substring(0, pos).Substring(posSchema + 1);
                else
                    StoreProcedureSchema = StoreObjectName.Substring(0, pos);
            }
            else
            {
                StoreProcedureName = StoreObjectName;
                StoreProcedureSchema = "dbo";
            }




            // IndexOf returns -1 when a character is absent. So a name with neither parenthesis
            // (-1 < -1) takes the switch, while a name holding a "(...)" pair, other than the two
            // special names, uses the engine's configured database.
            if (connectionName.IndexOf("(") < connectionName.IndexOf(")") && (connectionName.ToLower() != "(local)" && connectionName.ToLower() != "(default database)"))
            {
                localConnectionString = ConfigUtil.GetDatabase().ConnectionString;
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(localConnectionString);
                database = builder.InitialCatalog;
            }
            else
            switch (connectionName.ToLower())
            {
                case "(local)":
                case "(default database)":
                case "":
                    
                    localConnectionString = ConfigUtil.GetDatabase().ConnectionString;
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(localConnectionString);
                    database = builder.InitialCatalog;

                    break;
                default:
                    // Any other name is read from the engine's named connection definitions.
                    localConnectionString = GetConnectionString(connectionName);
                    SqlConnectionStringBuilder builder2 = new SqlConnectionStringBuilder(localConnectionString);
                    database = builder2.InitialCatalog;
                    break;
            }



            // Cache key for the searcher. For example, connection "Reporting" on database
            // "SalesDb" gives "Reporting.SalesDb".
            string smoSearchName = connectionName + "." + database;

            // This SqlScript is built only to compute UniqueName, which is the key used to check
            // FullSQLDependencies.
            SqlScript script = new SqlScript();
            script.ConnectionName = connectionName;
            script.Database = database;
            script.Name = StoreProcedureName;
            script.Schema = StoreProcedureSchema;
            string uniqueName = script.UniqueName;


            // Objects that are already resolved are skipped, so shared dependencies are fetched
            // only once per Find.
            if (!FullSQLDependencies.ContainsKey(uniqueName))
            {
                SmoObjectsSearch sqlObjectSearch;
                if (smoObjects.ContainsKey(smoSearchName))
                {
                    sqlObjectSearch = smoObjects[smoSearchName];
                }
                else
                {

                    // A connection failure is logged as a warning and cached as null, so later
                    // names on the same connection go straight to the unresolved branch.
                    try
                    {
                        sqlObjectSearch = new SmoObjectsSearch(database, localConnectionString, smoSearchName,connectionName);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticUtility.EventLog.LogWarning("Error with connection: " + connectionName + ". ", ex);
                        sqlObjectSearch = null;
                    }
                    smoObjects.Add(smoSearchName, sqlObjectSearch);
                }

                if (sqlObjectSearch != null)
                {
                    // Returns the object together with the objects it depends on, one level deeper
                    // than the caller.
                    List<SqlScript> dependencies = sqlObjectSearch.GetObjectDependencies(database, StoreProcedureSchema, StoreProcedureName, level + 1);
                    dependencies.ForEach(dep =>
                    {
                        // Each returned object is stored under the original connection name,
                        // carrying the searcher's type, schema, level, database and SmoRefName,
                        // which GetSqlScript needs later.
                        SqlDependency newSql = new SqlDependency(dep.Name, connectionName, dep.Level)
                        {
                            ParentObject = dep.ParentObjectName,
                            ParentDatabase = dep.ParentObjectDatabase,
                            Type = dep.Type,
                            Schema = dep.Schema,
                            SmoRefName = dep.SmoRefName,
                            Database = dep.Database
                        };
                        FullSQLDependencies.AddUnique(dep.UniqueName, newSql);
                    });
                }
                else
                {
                    // Records a placeholder at level 1 with Type "UnresolvedEntity", which Find
                    // skips when scripting. It is keyed as "database.schema.name".
                    SqlDependency newSql = new SqlDependency(StoreProcedureName, connectionName, 1)
                    {
                        ParentObject = "",
                        ParentDatabase = "",
                        Type = "UnresolvedEntity",
                        Schema = StoreProcedureSchema,
                        SmoRefName = smoSearchName
                    };
                    string fullname = database + "." + StoreProcedureSchema + "." + StoreProcedureName;
                    FullSQLDependencies.AddUnique(fullname, newSql);
                }
            }
        }

        private string GetConnectionString(string ConnectionName)
        {
            // Looks up a named connection definition through the engine's system data manager.
            DbConnectionDefinition con = DbConnectionDefinition.GetConnection(new SystemDataManager(WorkflowRuntime.Engine), ConnectionName);
            return con.ConnectionString;
        }

        /// <summary>
        /// Exposes the resolved objects from the most recent Find. It is null before Find has run.
        /// </summary>
        public SpecialDictionary SqlDependencies
        {
            get
            {
                return FullSQLDependencies;
            }
        }

        /// <summary>
        /// Walks a fixed chain of elements from the DynamicBindings root down to the first header's
        /// Members. If any step is missing, Element returns null and the next call throws; the
        /// exception is logged and null is returned.
        /// </summary>
        private XElement GetElement(XDocument doc, XNamespace ns)
        {
            XElement Members = null;
            try
            {
                Members = doc.Element(ns + "DynamicBindings").Element(ns + "TypeBinding").Element(ns + "Methods").Element(ns + "Method").Element(ns + "Headers").Element(ns + "Header").Element(ns + "TypeBinding").Element(ns + "Members");
            }
            catch (Exception ex)
            {
                DiagnosticUtility.EventLog.LogError(ex.ToString());
            }
            return Members;
        }

        /// <summary>
        /// Lowercases the text, then removes quoting, parentheses, brackets, "=", ";" and the words
        /// "toguid", "value" and "quot", leaving only the bound value. "&amp;quot;" is removed
        /// before "&amp;" and "quot" are removed separately, so a partly removed entity does not
        /// leave stray letters.
        /// </summary>
        private string CleanString(string input)
        {
            string output = input.ToLower();
            output = output.Replace("&quot;", "");
            output = output.Replace("(", "");
            output = output.Replace(")", "");
            output = output.Replace("\"", "");
            output = output.Replace("toguid", "");
            output = output.Replace("&", "");
            output = output.Replace("quot", "");
            output = output.Replace(";", "");
            output = output.Replace("=", "");
            output = output.Replace("value", "");
            output = output.Replace("[", "");
            output = output.Replace("]", "");
            return output;
        }


        /// <summary>
        /// Same stripping as CleanString, except that the words "toguid", "value" and "quot" are
        /// kept, so procedure names containing those letters are not altered.
        /// </summary>
        private string CleanSPName(string input)
        {
            string output = input.ToLower();
            output = output.Replace("&quot;", "");
            output = output.Replace("(", "");
            output = output.Replace(")", "");
            output = output.Replace("\"", "");
            output = output.Replace("&", "");
            output = output.Replace(";", "");
            output = output.Replace("=", "");
            output = output.Replace("[", "");
            output = output.Replace("]", "");
            return output;
        }

        /// <summary>
        /// Returns Guid.Empty when the space is missing, has no active workflow, or the lookup
        /// throws.
        /// </summary>
        private Guid GetActiveWorkflowGuidFromSpace(Guid Space)
        {
            try
            {
                return definitionService.GetWorkflowSpace(Space).ActiveWorkflow.Id;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Uses the first space whose name matches without regard to case. If there is no match,
        /// FirstOrDefault gives null, the dereference throws, and the catch returns Guid.Empty.
        /// </summary>
        private Guid GetActiveWorkflowGuidFromSpaceName(string SpaceName)
        {
            try
            {
                return definitionService.WorkflowSpaces.Where(s => s.Name.ToLower() == SpaceName.ToLower()).FirstOrDefault().ActiveWorkflow.Id;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Searches every workflow in every space, not just the active ones, and returns the first
        /// case-insensitive name match. Returns Guid.Empty if there is no match or if enumeration
        /// throws.
        /// </summary>
        private Guid GetActiveWorkflowGuidFromWorkflowName(string WorkflowName)
        {

            try
            {
                Guid outGuid = Guid.Empty;
                foreach (WorkflowSpace space in definitionService.WorkflowSpaces)
                {
                    foreach (Workflow workflow in space.Workflows)
                    {
                        if (workflow.Name.ToLower() == WorkflowName.ToLower())
                        {
                            return workflow.Id;
                        }
                    }
                }
                return outGuid;
            }
            catch
            {
                return Guid.Empty;
            }
        }



        /// <summary>
        /// Looks up the searcher that GetSQLDependencies cached under this dependency's SmoRefName.
        /// The dictionary indexer throws KeyNotFoundException if no such entry was created.
        /// </summary>
        public string GetSqlScript(SqlDependency inSqlDependency, string TimeStamp)
        {
            SmoObjectsSearch searcher = smoObjects[inSqlDependency.SmoRefName];
            return searcher.GetSmoObject(inSqlDependency.Schema, inSqlDependency.Name, inSqlDependency.Type);
        }

    }

    /// <summary>
    /// One visited workflow: its id, name, the name of the workflow that referred to it, and its
    /// timestamps. The parameterless constructor also starts with an empty dependency dictionary.
    /// </summary>
    public class Dependency
    {

        public Dependency()
        {
            SqlDependencies = new Dictionary<string, SqlDependency>();
        }

        public Dependency(Guid id, string name, string parent, DateTime Created, DateTime Updated)
        {
            SqlDependencies = new Dictionary<string, SqlDependency>();
            Id = id;
            Name = name;
            Parent = parent;
            CreateDate = Created;
            UpdateDate = Updated;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Parent { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime UpdateDate { get; set; }
        public Dictionary<string, SqlDependency> SqlDependencies { get; set; }
    }

    /// <summary>
    /// One parent-to-child pair of workflow ids.
    /// </summary>
    public class DynamicProcessesReference
    {
        public DynamicProcessesReference(Guid ParentWorkflow, Guid ChildWorkflow)
        {
            Parent = ParentWorkflow;
            Workflow = ChildWorkflow;
        }
        public Guid Parent { get; set; }
        public Guid Workflow { get; set; }
    }

    /// <summary>
    /// Loads its pairs from the configured database as soon as it is constructed. Each row's first
    /// column is read as the parent id and its second as the child id.
    /// </summary>
    public class DynamicProcessesReferencesList : List<DynamicProcessesReference>
    {
        public DynamicProcessesReferencesList()
        {
            string commText = "SPWFA_GetDynamicProcessesDependency";

            DataProvider provider = DataProviderFactory.Create(PNMsoft.Sequence.Utility.ConfigUtil.GetDatabase().Provider, PNMsoft.Sequence.Utility.ConfigUtil.GetDatabase().ConnectionString);
            DbCommand command = provider.CreateSqlStringCommand(commText);

            Guid parentWorkflow = Guid.Empty;

            try
            {

                // The cast requires the provider to return a SqlDataReader. Any failure, including
                // a row that is not a valid Guid, ends reading but keeps the pairs already added.
                using (SqlDataReader reader = (SqlDataReader)provider.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        parentWorkflow = new Guid(reader[0].ToString());
                        Guid childworlflow = new Guid(reader[1].ToString());
                        Add(new DynamicProcessesReference(parentWorkflow, childworlflow));
                    }
                }
            }
            catch
            {
            }
        }
    }
    }
