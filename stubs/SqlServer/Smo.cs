// Stand-in for SQL Server Management Objects (SMO) and the SQL Server behind them, which cannot run here, with only the
// members that SmoObjectsSearch calls. The server is the folder that its connection's Data Source names; each sub-folder
// is a database, and each .sql file in one holds CREATE TABLE / VIEW / PROCEDURE / FUNCTION statements, parsed with ScriptDom.
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        private readonly ServerConnection connection;
        private DatabaseCollection databases;

        public Server(ServerConnection connection)
        {
            this.connection = connection;
        }

        // Read on first use, as SMO connects on first use.
        public DatabaseCollection Databases
        {
            get { return databases ?? (databases = new DatabaseCollection(new SqlConnectionStringBuilder(connection.ConnectionString).DataSource)); }
        }
    }

    public class DatabaseCollection
    {
        private readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

        internal DatabaseCollection(string folder)
        {
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException("Failed to connect to server " + folder + ".");
            }
            foreach (string databaseFolder in Directory.GetDirectories(folder))
            {
                databases.Add(Path.GetFileName(databaseFolder), new Database(Path.GetFileName(databaseFolder), databaseFolder));
            }
        }

        public Database this[string name]
        {
            get
            {
                databases.TryGetValue(name, out Database database);
                return database;
            }
        }
    }

    public class Database
    {
        internal Database(string name, string folder)
        {
            Name = name;
            foreach (string file in Directory.GetFiles(folder, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
            {
                string sql = File.ReadAllText(file);
                var script = (TSqlScript)new TSql170Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
                if (errors.Count > 0)
                {
                    throw new InvalidDataException(file + "(" + errors[0].Line + "): " + errors[0].Message);
                }
                foreach (TSqlStatement statement in script.Batches.SelectMany(b => b.Statements))
                {
                    Add(statement, sql);
                }
            }
        }

        public string Name { get; }
        public SchemaObjectCollection StoredProcedures { get; } = new SchemaObjectCollection();
        public SchemaObjectCollection Views { get; } = new SchemaObjectCollection();
        public SchemaObjectCollection Tables { get; } = new SchemaObjectCollection();
        public SchemaObjectCollection UserDefinedFunctions { get; } = new SchemaObjectCollection();

        private void Add(TSqlStatement statement, string sql)
        {
            switch (statement)
            {
                case ProcedureStatementBody procedure:
                    StoredProcedures.Add(new ScriptSchemaObjectBase(Name, "StoredProcedure", procedure.ProcedureReference.Name, statement, procedure.StatementList, sql));
                    break;
                case ViewStatementBody view:
                    Views.Add(new ScriptSchemaObjectBase(Name, "View", view.SchemaObjectName, statement, view.SelectStatement, sql));
                    break;
                case FunctionStatementBody function:
                    TSqlFragment body = (TSqlFragment)function.StatementList ?? (function.ReturnType as SelectFunctionReturnType)?.SelectStatement;
                    UserDefinedFunctions.Add(new ScriptSchemaObjectBase(Name, "UserDefinedFunction", function.Name, statement, body, sql));
                    break;
                case CreateTableStatement table:
                    Tables.Add(new ScriptSchemaObjectBase(Name, "Table", table.SchemaObjectName, statement, null, sql));
                    break;
            }
        }

        // The object of any type that holds the name; SQL Server gives a schema's objects one namespace.
        internal ScriptSchemaObjectBase Find(string name, string schema)
        {
            return new[] { StoredProcedures, Views, Tables, UserDefinedFunctions }.Select(c => c[name, schema]).FirstOrDefault(o => o != null);
        }
    }

    // Names compare ignoring case, as under SQL Server's default collation.
    public class SchemaObjectCollection
    {
        private readonly List<ScriptSchemaObjectBase> objects = new List<ScriptSchemaObjectBase>();

        internal void Add(ScriptSchemaObjectBase schemaObject)
        {
            objects.Add(schemaObject);
        }

        public bool Contains(string name, string schema)
        {
            return this[name, schema] != null;
        }

        public ScriptSchemaObjectBase this[string name, string schema]
        {
            get { return objects.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(o.Schema, schema, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class ScriptNameObjectBase
    {
        public enum ScriptHeaderType
        {
            ScriptHeaderForCreateOrAlter
        }
    }

    public class ScriptSchemaObjectBase : ScriptNameObjectBase
    {
        private readonly string header;

        internal ScriptSchemaObjectBase(string database, string type, SchemaObjectName name, TSqlStatement statement, TSqlFragment body, string sql)
        {
            Name = name.BaseIdentifier.Value;
            // A name given without a schema goes to dbo in this stub, whereas SQL Server puts the
            // new object in the default schema of the user who creates it.
            Schema = name.SchemaIdentifier?.Value ?? "dbo";
            Urn = new Urn(type, database, Schema, Name);
            if (body != null)
            {
                // The AS that opens the body is the last one before it.
                TSqlParserToken bodyAs = statement.ScriptTokenStream.Take(body.FirstTokenIndex).Skip(statement.FirstTokenIndex).Last(t => t.TokenType == TSqlTokenType.As);
                int bodyStart = bodyAs.Offset + bodyAs.Text.Length;
                header = sql.Substring(statement.StartOffset, bodyStart - statement.StartOffset);
                TextBody = sql.Substring(bodyStart, statement.StartOffset + statement.FragmentLength - bodyStart);
                body.Accept(new ReferenceVisitor(References));
            }
        }

        public string Name { get; }
        public string Schema { get; }
        public Urn Urn { get; }
        public string TextBody { get; }

        // What the definition references, (schema, name), each once, in the order it first appears.
        internal List<(string Schema, string Name)> References { get; } = new List<(string Schema, string Name)>();

        /// <summary>
        /// The argument is never read: this stub returns the stored header with its leading CREATE
        /// or ALTER (with or without OR ALTER) rewritten to CREATE OR ALTER. SMO instead scripts
        /// the header for the header type it is given, and its enum has more types than the one
        /// value here.
        /// </summary>
        public string ScriptHeader(ScriptHeaderType scriptHeaderType)
        {
            return Regex.Replace(header, @"^(CREATE|ALTER)(\s+OR\s+ALTER)?\b", "CREATE OR ALTER", RegexOptions.IgnoreCase);
        }
    }

    // Collects the tables and views read or written, the procedures EXECuted, and the functions called.
    internal class ReferenceVisitor : TSqlFragmentVisitor
    {
        private readonly List<(string Schema, string Name)> references;

        public ReferenceVisitor(List<(string Schema, string Name)> references)
        {
            this.references = references;
        }

        private void Add(Identifier schema, Identifier name)
        {
            string schemaName = schema?.Value ?? "dbo";
            if (!references.Any(r => string.Equals(r.Schema, schemaName, StringComparison.OrdinalIgnoreCase) && string.Equals(r.Name, name.Value, StringComparison.OrdinalIgnoreCase)))
            {
                references.Add((schemaName, name.Value));
            }
        }

        public override void Visit(NamedTableReference node)
        {
            Add(node.SchemaObject.SchemaIdentifier, node.SchemaObject.BaseIdentifier);
        }

        public override void Visit(SchemaObjectFunctionTableReference node)
        {
            Add(node.SchemaObject.SchemaIdentifier, node.SchemaObject.BaseIdentifier);
        }

        public override void Visit(ExecutableProcedureReference node)
        {
            SchemaObjectName procedure = node.ProcedureReference?.ProcedureReference?.Name;
            if (procedure != null)
            {
                Add(procedure.SchemaIdentifier, procedure.BaseIdentifier);
            }
        }

        // A user-defined scalar function is always called with its schema.
        public override void Visit(FunctionCall node)
        {
            if (node.CallTarget is MultiPartIdentifierCallTarget target)
            {
                Add(target.MultiPartIdentifier.Identifiers.Last(), node.FunctionName);
            }
        }
    }

    public enum DependencyType
    {
        Parents
    }

    public class DependencyTreeNode
    {
        public Urn Urn { get; internal set; }
        public DependencyTreeNode FirstChild { get; internal set; }
        public DependencyTreeNode NextSibling { get; internal set; }
    }

    // The root of a walk: its children are the nodes of the urns it was asked for.
    public class DependencyTree : DependencyTreeNode
    {
    }

    public class DependencyWalker
    {
        private readonly Server server;

        public DependencyWalker(Server server)
        {
            this.server = server;
        }

        // Parents: each node's children are what its definition references, with theirs in turn.
        public DependencyTree DiscoverDependencies(Urn[] urns, DependencyType dependencyType)
        {
            // The dependency type is not read and the walk always follows references, as Parents
            // does in SMO. SMO's DependencyType also has Children, which this stub lacks.
            var tree = new DependencyTree();
            tree.FirstChild = Chain(urns.Select(urn =>
            {
                Database database = server.Databases[urn.XPathExpression.GetAttribute("Name", "Database")];
                return Walk(database, database.Find(urn.XPathExpression.GetAttribute("Name", urn.Type), urn.XPathExpression.GetAttribute("Schema", urn.Type)), new HashSet<ScriptSchemaObjectBase>());
            }));
            return tree;
        }

        // An object already on the path is not walked again; a name that no object holds is an UnresolvedEntity.
        private DependencyTreeNode Walk(Database database, ScriptSchemaObjectBase schemaObject, HashSet<ScriptSchemaObjectBase> path)
        {
            var node = new DependencyTreeNode { Urn = schemaObject.Urn };
            if (path.Add(schemaObject))
            {
                node.FirstChild = Chain(schemaObject.References.Select(r => database.Find(r.Name, r.Schema) is ScriptSchemaObjectBase child
                    ? Walk(database, child, path)
                    : new DependencyTreeNode { Urn = new Urn("UnresolvedEntity", database.Name, r.Schema, r.Name) }));
                path.Remove(schemaObject);
            }
            return node;
        }

        private static DependencyTreeNode Chain(IEnumerable<DependencyTreeNode> nodes)
        {
            DependencyTreeNode first = null;
            DependencyTreeNode last = null;
            foreach (DependencyTreeNode node in nodes)
            {
                if (first == null)
                {
                    first = node;
                }
                else
                {
                    last.NextSibling = node;
                }
                last = node;
            }
            return first;
        }
    }
}
