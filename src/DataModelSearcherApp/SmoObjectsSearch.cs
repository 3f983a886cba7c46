/*
 * Finds the database objects that a named stored procedure, view or user-defined function depends
 * on, and scripts those objects back out. GetObjectDependenciesAux resolves the name to an SMO
 * object, runs a DependencyWalker over its parent dependencies, and flattens the tree depth-first
 * into a list of SqlScript entries that carry a level and a parent name. One set of processed
 * names lives for the whole instance, so later calls skip objects that earlier calls already
 * reported. GetSmoObject builds a CREATE OR ALTER script and appends a batch that stamps a
 * CreationDate extended property. SpecialDictionary adds entries only under new lowercased keys.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using PNMsoft.Sequence.Diagnostics;
using System;
using System.Collections.Generic;
using System.Text;

namespace DataModelSearcherApp
{
    public class SmoObjectsSearch : IDisposable
    {
        private ServerConnection _serverConnection;
        private Server _srv;
        private Database _dataBase;
        private string _smoRefName;
        private string _connectionName;

        /// <summary>
        /// Holds the UniqueName of every object reported by any call on this instance. It is never
        /// cleared, so a second call on an overlapping object returns fewer entries. It also stops
        /// recursion on cyclic dependencies.
        /// </summary>
        private HashSet<string> overallProcessedObjects;


        public SmoObjectsSearch(string dataBaseName, string ConnectionString, string SmoRefName, string ConnectionName)
        {
            _serverConnection = new ServerConnection();
            // Only this exact substring, with its casing and trailing semicolon, is rewritten; any
            // other spelling of the option is passed on unchanged.
            _serverConnection.ConnectionString = ConnectionString.Replace("MultipleActiveResultSets=true;", "MultipleActiveResultSets=false;");
            _srv = new Server(_serverConnection);

            // Only GetSmoObject uses this database; dependency searches look the database up by
            // the dbName passed to each call.
            _dataBase = _srv.Databases[dataBaseName];
            _smoRefName = SmoRefName;
            _connectionName = ConnectionName;
            overallProcessedObjects = new HashSet<string>();
        }

        public void Dispose()
        {
            _serverConnection.Disconnect();
        }


        /// <summary>
        /// level is the depth given to the first entries found; each step down the dependency tree
        /// adds one to it.
        /// </summary>
        public List<SqlScript> GetObjectDependencies(string dbName, string schema, string name, int level = 0)
        {
            var objsNames = new List<SqlScript>();
            objsNames = GetObjectDependenciesAux(dbName, schema, name, objsNames, level);
            return objsNames;
        }

        

        private bool IsLikelyToBeSP(string name)
        {
            // Prefix tests are case-insensitive through ToLower, so "USP_Load" and "uspLoad" both
            // match.
            if (name.ToLower().StartsWith("usp") || name.ToLower().StartsWith("spwfa") || name.ToLower().StartsWith("sp_"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool IsLikelyToBeView(string name)
        {
            if (name.ToLower().StartsWith("vw") || name.ToLower().StartsWith("view"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool IsLikelyToBeTable(string name)
        {
            if (name.ToLower().StartsWith("uact") || name.ToLower().StartsWith("tbl") || name.ToLower().StartsWith("utcmb") || name.ToLower().StartsWith("usl") || name.ToLower().StartsWith("uwf"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The name-prefix guesses only decide which collection is searched first. A name such as
        /// "vwOrders" that is not found among views still falls through to the general lookup
        /// below, which skips the collection already checked.
        /// </summary>
        public List<SqlScript> GetObjectDependenciesAux(string dbName, string schema, string name, List<SqlScript> objsNames, int level)
        {
            try
            {
                var dataBase = _srv.Databases[dbName];
                bool isLikelySP = false;
                bool isLikelyView = false;
                bool isLikelyRelevantTable = false;

                ScriptSchemaObjectBase smo = null;

                if (smo == null && IsLikelyToBeSP(name))
                {
                    isLikelySP = true;
                    if (dataBase.StoredProcedures.Contains(name, schema))
                    {
                        smo = dataBase.StoredProcedures[name, schema];
                    }
                }
                else if (smo == null && IsLikelyToBeView(name))
                {
                    isLikelyView = true;
                    if (dataBase.Views.Contains(name, schema))
                    {
                        smo = dataBase.Views[name, schema];
                    }
                }
                else if (smo == null && IsLikelyToBeTable(name))
                {
                    if (dataBase.Tables.Contains(name, schema))
                    {
                        isLikelyRelevantTable = true;
                    }
                }

                // An existing table found by its prefix yields no SMO object, so no dependencies
                // are walked and no placeholder entry is added.
                if (smo == null && !isLikelyRelevantTable)
                {
                    if (!isLikelySP && dataBase.StoredProcedures.Contains(name, schema))
                    {
                        smo = dataBase.StoredProcedures[name, schema];
                    }
                    else if (!isLikelyView && dataBase.Views.Contains(name, schema))
                    {
                        smo = dataBase.Views[name, schema];
                    }
                    else if (dataBase.UserDefinedFunctions.Contains(name, schema))
                    {
                        smo = dataBase.UserDefinedFunctions[name, schema];
                    }
                }

                if (smo != null)
                {
                    DependencyWalker depWalker = new DependencyWalker(_srv);
                    // Parents dependencies are the objects the given object relies on. The walk
                    // starts from this single URN.
                    DependencyTree depTree = depWalker.DiscoverDependencies(new Microsoft.SqlServer.Management.Sdk.Sfc.Urn[] { smo.Urn }, DependencyType.Parents);

                    // Entries found at the top of the tree get name as their parent and keep the
                    // caller's level.
                    objsNames = IterateOverDependencies(depTree?.FirstChild, dbName, name, objsNames, level);
                }
                else
                {
                    // Tables produce no entry, whether they were found by prefix or here. Only
                    // names missing from every collection get an UnresolvedEntity placeholder
                    // whose name is prefixed with "Object Not Found - ".
                    if (!isLikelyRelevantTable && !dataBase.Tables.Contains(name, schema))
                    {
                        var unkScript = new SqlScript()
                        {
                            Database = dbName,
                            Level = level,
                            Name = "Object Not Found - " + name,
                            Schema = schema,
                            Type = "UnresolvedEntity"
                        };

                        objsNames.Add(unkScript);

                        DiagnosticUtility.EventLog.LogWarning($"Object not found: dbName={dbName}, schema={schema}, name={name}");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed database or object lookup, is logged, and the
                // entries gathered so far are returned instead of the exception being rethrown.
                DiagnosticUtility.EventLog.LogWarning($"Object not found: dbName={dbName}, schema={schema}, name={name}", e);
                return objsNames;
            }
            return objsNames;
        }

        /// <summary>
        /// Walks siblings with the loop and children by recursion at level + 1, which gives a
        /// depth-first order. A node that was already processed is skipped together with its whole
        /// subtree. UnresolvedEntity nodes are only logged, and their children are not visited.
        /// </summary>
        private List<SqlScript> IterateOverDependencies(DependencyTreeNode iterator, string parentDBName, string parentName, List<SqlScript> objsNames, int level)
        {
            while (iterator != null)
            {
                string tmpName = iterator.Urn.XPathExpression.GetAttribute("Name", iterator.Urn.Type);
                string tmpSchema = iterator.Urn.XPathExpression.GetAttribute("Schema", iterator.Urn.Type);
                // The database name comes from the Database segment of the URN, not from the
                // node's own type segment.
                string tmpDB = iterator.Urn.XPathExpression.GetAttribute("Name", "Database");
                string type = iterator.Urn.Type;
                if (type != "UnresolvedEntity")
                {
                    SqlScript sqlscript = new SqlScript()
                    {
                        Database = tmpDB,
                        Schema = tmpSchema,
                        Name = tmpName,
                        Type = type,
                        Level = level,
                        ParentObjectName = parentName,
                        ParentObjectDatabase = parentDBName,
                        SmoRefName = _smoRefName,
                        ConnectionName = _connectionName
                    };
                    string nextUniqueName = sqlscript.UniqueName;
                    // The name is recorded before the recursion, so a reference back to this
                    // object further down the tree is ignored.
                    if (!overallProcessedObjects.Contains(nextUniqueName)) {
                        overallProcessedObjects.Add(nextUniqueName);
                        objsNames.Add(sqlscript);
                        objsNames = IterateOverDependencies(iterator?.FirstChild, tmpDB, tmpName, objsNames, level + 1);
                    }
                }
                else
                {
                    DiagnosticUtility.EventLog.LogWarning($"Object not found: dbName={tmpDB}, schema={tmpSchema}, name={tmpName}, parent={parentName}");
                }
                iterator = iterator.NextSibling;
            }
            return objsNames;
        }


        /// <summary>
        /// objectType must be exactly "StoredProcedure", "View" or "UserDefinedFunction". Any other
        /// value returns null.
        /// </summary>
        public string GetSmoObject(string schema, string name, string objectType)
        {

            if (objectType == "StoredProcedure")
            {
                var sp = _dataBase.StoredProcedures[name, schema];
                // The header is scripted as CREATE OR ALTER, and TextBody supplies the rest of the
                // definition in RefineScript.
                var fullText = sp.ScriptHeader(ScriptNameObjectBase.ScriptHeaderType.ScriptHeaderForCreateOrAlter);
                return RefineScript(fullText, sp.TextBody, sp.Name, sp.Schema, DateTime.Now, "PROCEDURE");
            }
            else if (objectType == "View")
            {
                var view = _dataBase.Views[name, schema];
                var fullText = view.ScriptHeader(ScriptNameObjectBase.ScriptHeaderType.ScriptHeaderForCreateOrAlter);
                return RefineScript(fullText, view.TextBody, view.Name, view.Schema, DateTime.Now, "VIEW");
            }
            else if (objectType == "UserDefinedFunction")
            {
                var func = _dataBase.UserDefinedFunctions[name, schema];
                var fullText = func.ScriptHeader(ScriptNameObjectBase.ScriptHeaderType.ScriptHeaderForCreateOrAlter);
                return RefineScript(fullText, func.TextBody, func.Name, func.Schema, DateTime.Now, "FUNCTION");
            }

            return null;
        }

        /// <summary>
        /// Joins the header and the body, then adds a GO-separated batch that writes a CreationDate
        /// extended property. Callers pass DateTime.Now, so the stamp is local time with
        /// milliseconds.
        /// </summary>
        private string RefineScript(string textHeader, string textBody, string name, string schema, DateTime creationDate, string typeStr)
        {
            var sb = new StringBuilder();
            sb.AppendLine(textHeader);
            sb.AppendLine(textBody);
            // Single quotes are doubled so the names survive inside T-SQL string literals; for
            // example, O'Brien becomes O''Brien.
            name = name?.Replace("'", "''");
            schema = schema?.Replace("'", "''");
            // The exists test chooses sp_updateextendedproperty or sp_addextendedproperty, because
            // adding a property that already exists raises an error. typeStr fills level1type with
            // PROCEDURE, VIEW or FUNCTION.
            var spCreationDate = $@"
 GO
 declare @objectName sysname
 declare @object_id int
 declare @datetime_val datetime
 set @objectName = '{name}'
 set @object_id = object_id(quotename('{schema}') + '.' + quotename(@objectName));
 set @datetime_val = '{creationDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}'
 if exists(select * from sys.extended_properties where name = 'CreationDate' and major_id = @object_id)
 begin
 exec sp_updateextendedproperty
 @level0type = 'SCHEMA', @level0name = '{schema}',
 @level1type = '{typeStr}', @level1name = '{name}',
 @name = 'CreationDate', @value = @datetime_val
 end
 else
 begin
 exec sp_addextendedproperty
 @level0type = 'SCHEMA', @level0name = '{schema}',
 @level1type = '{typeStr}', @level1name = '{name}',
 @name = 'CreationDate', @value = @datetime_val
 end";
            sb.AppendLine(spCreationDate);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Keys are stored lowercased by AddUnique, but lookups use the default comparer, so callers
    /// must lowercase keys themselves before reading.
    /// </summary>
    public class SpecialDictionary : Dictionary<string, SqlDependency>
    {
        public SpecialDictionary() : base()
        {

        }

        /// <summary>
        /// Returns true when the lowercased key was new and added. It returns false on a
        /// case-insensitive duplicate, and the first value is kept.
        /// </summary>
        public Boolean AddUnique(string key, SqlDependency value)
        {
            var keyLower = key.ToLower();

            if (!this.ContainsKey(keyLower))
            {
                Add(keyLower, value);
                return true;
            }

            return false;
        }
    }
}
