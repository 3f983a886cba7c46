// Stand-in for SQL Server Management Objects (SMO): the server connection and the Urn that addresses an object,
// with only the members that SmoObjectsSearch calls. The server itself is the folder that Smo.cs reads.
using System.Collections.Generic;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public string ConnectionString { get; set; }

        // Nothing stays open: the server's folder is read when its databases are first asked for.
        public void Disconnect()
        {
        }
    }
}

namespace Microsoft.SqlServer.Management.Sdk.Sfc
{
    // The address of an object: its type, with its own Name and Schema and the Name of its Database.
    public class Urn
    {
        /// <summary>
        /// SMO's Urn is built from its string form; this one takes the parts.
        /// </summary>
        public Urn(string type, string database, string schema, string name)
        {
            Type = type;
            XPathExpression = new XPathExpression();
            XPathExpression.Attributes["Database/Name"] = database;
            XPathExpression.Attributes[type + "/Name"] = name;
            XPathExpression.Attributes[type + "/Schema"] = schema;
        }

        public string Type { get; }
        public XPathExpression XPathExpression { get; }
    }

    public class XPathExpression
    {
        internal readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();

        public string GetAttribute(string attribute, string type)
        {
            Attributes.TryGetValue(type + "/" + attribute, out string value);
            return value;
        }
    }
}
