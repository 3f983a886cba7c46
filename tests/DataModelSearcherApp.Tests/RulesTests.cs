/*
 * The tests check single rules directly, without a workflow. These are how SqlScript builds
 * UniqueName and decides IsLocalConnection, how SpecialDictionary.AddUnique treats keys that
 * differ only in case, and what SmoObjectsSearch gives for one object on the folder-backed server.
 */
using System.Linq;
using Xunit;

namespace DataModelSearcherApp.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData("", "Sequence.dbo.usp_A")]
        [InlineData("(Local)", "Sequence.dbo.usp_A")]
        [InlineData("Reporting", "Reporting.Sequence.dbo.usp_A")]
        public void OnlyANamedConnectionLeadsTheUniqueName(string connectionName, string uniqueName)
        {
            // An empty connection name and "(Local)" both give database.schema.name. The named
            // connection "Reporting" is put in front of that.
            SqlScript script = new SqlScript { ConnectionName = connectionName, Database = "Sequence", Schema = "dbo", Name = "usp_A" };

            Assert.Equal(uniqueName, script.UniqueName);
            Assert.Equal(connectionName != "Reporting", script.IsLocalConnection());
        }

        [Fact]
        public void AddUniqueKeepsTheFirstOfNamesThatDifferOnlyInCase()
        {
            SpecialDictionary dictionary = new SpecialDictionary();

            // The first insert returns true. A key that differs only in case returns false and
            // leaves the first value in place.
            Assert.True(dictionary.AddUnique("Dbo.Usp_A", new SqlDependency("first", "")));
            Assert.False(dictionary.AddUnique("dbo.usp_a", new SqlDependency("second", "")));
            // The exact match on "dbo.usp_a" shows that the stored key is lower case, even though
            // it was added as "Dbo.Usp_A".
            Assert.Equal("first", dictionary.Single(d => d.Key == "dbo.usp_a").Value.Name);
        }

        [Fact]
        public void SmoObjectsSearchGivesAnObjectsDependenciesAndItsScript()
        {
            SmoObjectsSearch search = new SmoObjectsSearch("Sequence", "Data Source=" + DependenciesFindTests.SqlServer + ";Initial Catalog=Sequence", "(Local).Sequence", "(Local)");

            // The object comes first at level 0, and its direct references follow at level 1 with
            // its name as parent. The lower-case name still finds vwOrderSummary.
            Assert.Equal(new[] { "vwOrderSummary 0 vwordersummary", "tblOrders 1 vwOrderSummary", "tblCustomers 1 vwOrderSummary" },
                search.GetObjectDependencies("Sequence", "dbo", "vwordersummary").Select(d => d.Name + " " + d.Level + " " + d.ParentObjectName));
            Assert.StartsWith("CREATE OR ALTER FUNCTION dbo.fnOrderTotal(@Amount money, @Tax money)", search.GetSmoObject("dbo", "fnOrderTotal", "UserDefinedFunction"));
            // A table gives null, so only scripted types such as functions, views and procedures
            // return text.
            Assert.Null(search.GetSmoObject("dbo", "tblOrders", "Table"));
        }
    }
}
