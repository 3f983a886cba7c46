/*
 * Holds metadata for SQL database objects found as dependencies and for the scripts made from
 * them. SqlDependency strips double quotes from names, turns a blank connection name into
 * "(Local)", and works out whether an object should be scripted from its Type. SqlScript builds a
 * dotted unique name and leaves out the connection when that connection counts as local, so
 * "(Local)" objects keep three-part names.
 */
using System;

namespace DataModelSearcherApp
{
    public class SqlDependency
    {
        private string _type;
        private const string LocalName = "(Local)";

        /// <summary>
        /// Set only by the Type setter, so it stays false until Type is assigned.
        /// </summary>
        private bool _shouldScript = false;

        public SqlDependency()
        {

        }

        /// <summary>
        /// Quotes are stripped from the name, so "Orders" becomes Orders, and a null or empty
        /// connection name falls back to "(Local)".
        /// </summary>
        public SqlDependency(string name, string connectionName, int level)
        {
            Name = CleanString(name);
            DependencyLevel = level;            
            if (!String.IsNullOrEmpty(connectionName))
            {
                ConnectionName = connectionName;
            }
            else
            {
                ConnectionName = LocalName;
            }
        }

        /// <summary>
        /// Behaves like the three-argument constructor with a dependency level of 0.
        /// </summary>
        public SqlDependency(string name, string connectionName)
        {
            Name = CleanString(name);
            DependencyLevel = 0;
            if (!String.IsNullOrEmpty(connectionName))
            {
                ConnectionName = connectionName;
            }
            else
            {
                ConnectionName = LocalName;
            }
        }

        public string Name { get; set; }
        public string ParentObject { get; set; }
        public string ParentDatabase { get; set; }
        public string ConnectionName { get; set; }
        public string Schema { get; set; }
        public string Type
        { 
            get { return _type; }               
            set
            {
                _type = value;
                // The match is exact and case-sensitive: "View" turns scripting on, while "view"
                // or "Table" leaves it false.
                _shouldScript = (value == "StoredProcedure" || value == "View" || value == "UserDefinedFunction");
            }
        }
        public int DependencyLevel { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        private string CleanString(string input)
        {
            return input.Replace("\"", "");
        }
        public string SmoRefName { get; set; }
        public string Database { get; set; }

        public bool ShouldScript
        {
            get { return _shouldScript; }
        }

    }


    public class SqlScript
    {
        public SqlScript()
        {

        }

        public string SQL { get; set; }

        public string Database { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Type { get; set; } 
        public int Level { get; set; }

        public string ParentObjectName { get; set; }
        public string ParentObjectDatabase { get; set; }

        /// <summary>
        /// Example: Database Sales, Schema dbo and Name GetOrders give Sales.dbo.GetOrders on a
        /// local connection, or Srv1.Sales.dbo.GetOrders when ConnectionName is Srv1. Null parts
        /// join as empty text and leave adjacent dots.
        /// </summary>
        public string UniqueName
        {
            get
            {
                if (IsLocalConnection())
                {
                    return Database + '.' + Schema + '.' + Name;
                }
                else
                {
                    return ConnectionName + '.' + Database + '.' + Schema + '.' + Name;
                }
            }
        }
        public string SmoRefName { get; set; }
        public string ConnectionName { get; set; }

        public bool IsLocalConnection()
        {
            if (string.IsNullOrWhiteSpace(ConnectionName))
                return true;

            // IndexOf returns -1 when a character is missing, so Srv1 compares -1 < -1 and counts
            // as remote, while (Local) compares 0 < 6 and counts as local.
            if (ConnectionName.IndexOf("(") < ConnectionName.IndexOf(")") || ConnectionName.ToLower() == "(local)" || ConnectionName.ToLower() == "(default database)")
                return true;
            
            return false;

        }
    }
}
