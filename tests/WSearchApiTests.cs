/*
 * Tests for WSearchApi that either compare the Windows Search SQL it builds with an expected
 * string or run that SQL and compare the item URLs it returns. Search runs against real files that
 * each test writes into its own temporary folder, each with set content and modification time.
 * xUnit creates a new class instance for every test, so each test gets a fresh folder, and Dispose
 * deletes that folder with everything in it.
 */
using System;
using System.IO;

using WindowsSearch;
using Xunit;

using Predicates = WindowsSearch.WSearchApi.SearchCondition.ConditionPredicates;

namespace WindowsSearch.Tests
{
    public class WSearchApiTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("wsearch").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Returns "file:" plus the path, the same form SearchQuery gives for each item, so results
        /// can be compared directly.
        /// </summary>
        private string AddFile(string name, string content, DateTime modifiedUtc)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            // This must come after the write, because writing the file resets its modification
            // time.
            File.SetLastWriteTimeUtc(path, modifiedUtc);
            return "file:" + path;
        }

        [Fact]
        public void Query_ComposesAllOptions()
        {
            // The expected string shows that "txt" gains a leading dot and that DateTo 2020-4-9
            // becomes "< '2020-4-10'", which keeps all of the ninth.
            WSearchApi search = new WSearchApi("alpha");
            search.AddSearchCondition("beta", Predicates.NOT);
            search.AddSearchCondition("gamma", Predicates.OR);
            search.FileExtension = "txt";
            search.DateFrom = new DateTime(2020, 3, 5);
            search.DateTo = new DateTime(2020, 4, 9);
            search.SearchPath = folder;
            search.ItemCount = 10;
            search.OrderDescending = true;

            // The filters are repeated after the OR so that they apply to both of its sides.
            string filters = "System.DateModified >= '2020-3-5' AND System.DateModified < '2020-4-10'"
                + " AND System.fileextension = '.txt' AND SCOPE='" + folder + "'";
            // AND binds tighter than OR, so this reads (filters AND alpha AND NOT beta) OR (gamma
            // AND filters).
            Assert.Equal("SELECT TOP 10 System.ItemURL FROM SystemIndex WHERE " + filters
                + " AND CONTAINS (*,'alpha') AND NOT CONTAINS (*,'beta') OR CONTAINS (*,'gamma') AND " + filters
                + " ORDER BY System.DateModified DESC", search.Query);
        }

        [Fact]
        public void Search_ReturnsMatchingItemUrls()
        {
            string nested = AddFile("sub/g.txt", "HELLO there", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            string hello = AddFile("a.txt", "Hello world", new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc));
            AddFile("b.txt", "hello, top secret", new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc));
            string goodbye = AddFile("c.txt", "goodbye", new DateTime(2024, 1, 4, 0, 0, 0, DateTimeKind.Utc));
            AddFile("d.md", "hello", new DateTime(2024, 1, 5, 0, 0, 0, DateTimeKind.Utc));
            // Matches the OR text but not the extension, which the OR repeats.
            AddFile("e.md", "goodbye", new DateTime(2024, 1, 6, 0, 0, 0, DateTimeKind.Utc));
            AddFile("f.txt", "nothing", new DateTime(2024, 1, 7, 0, 0, 0, DateTimeKind.Utc));

            WSearchApi search = new WSearchApi("hello");
            search.SearchPath = folder;
            search.FileExtension = "txt";
            search.AddSearchCondition("secret", Predicates.NOT);
            search.AddSearchCondition("goodbye", Predicates.OR);

            // The default ascending date order gives g.txt (Jan 1), a.txt (Jan 2), c.txt (Jan 4).
            // b.txt is dropped by "secret", d.md and e.md fail the extension, f.txt has no match,
            // and the HELLO in g.txt matches because CONTAINS ignores case.
            Assert.Equal(new[] { nested, hello, goodbye }, search.Search());
        }

        [Fact]
        public void IndexLocation_AcceptsOnlyExistingFolders()
        {
            WSearchApi search = new WSearchApi("x");

            Assert.True(search.IndexLocation(folder));
            Assert.False(search.IndexLocation(null));
            Assert.False(search.IndexLocation(""));
            Assert.False(search.IndexLocation(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void AddSearchCondition_RefusesEmptyTextAndLeadingNot()
        {
            // A null search text adds no CONTAINS term, and a NOT is refused while there is no
            // earlier term to negate.
            WSearchApi search = new WSearchApi(null);

            Assert.False(search.AddSearchCondition("", Predicates.AND));
            Assert.False(search.AddSearchCondition("x", Predicates.NOT));
            Assert.True(search.AddSearchCondition("x", Predicates.AND));
            Assert.True(search.AddSearchCondition("y", Predicates.NOT));
            // Without OrderDescending the query ends with ORDER BY and no direction word, which
            // sorts ascending.
            Assert.Equal("SELECT System.ItemURL FROM SystemIndex WHERE CONTAINS (*,'x') AND NOT CONTAINS (*,'y')"
                + " ORDER BY System.DateModified", search.Query);
        }

        [Fact]
        public void Search_FindsTextWithAQuote()
        {
            string quoted = AddFile("a.txt", "Mr O'Neil", DateTime.UtcNow);
            AddFile("b.txt", "Mr ONeil", DateTime.UtcNow);

            // The quote is doubled inside the SQL literal, and Literal() undoes that, so only the
            // file with the apostrophe matches.
            WSearchApi search = new WSearchApi("o'neil");
            search.SearchPath = folder;

            Assert.Equal(new[] { quoted }, search.Search());
        }

        [Fact]
        public void Search_KeepsTopItemsInDescendingOrder()
        {
            AddFile("a.txt", "x", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            string newest = AddFile("b.txt", "x", new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc));
            string middle = AddFile("c.txt", "x", new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc));

            WSearchApi search = new WSearchApi("x");
            search.SearchPath = folder;
            search.ItemCount = 2;
            search.OrderDescending = true;

            // Sorting comes before TOP: Jan 3 and Jan 2 are kept and Jan 1 is cut.
            Assert.Equal(new[] { newest, middle }, search.Search());
        }

        [Fact]
        public void Search_RefusedQueryGivesNoItems()
        {
            AddFile("a.txt", "x", DateTime.UtcNow);

            WSearchApi search = new WSearchApi("x");
            search.SearchPath = folder;
            // The stub throws OleDbException for an unknown catalog, and the test expects Search
            // to return no items rather than throw.
            search.FromLocation = "OtherIndex";

            Assert.Empty(search.Search());
        }

        [Fact]
        public void Search_DateFromIncludesItsMidnight()
        {
            // DateFrom is compared with >=, so a file at exactly midnight passes and one a minute
            // earlier does not.
            string atMidnight = AddFile("a.txt", "x", new DateTime(2026, 3, 5, 0, 0, 0, DateTimeKind.Utc));
            AddFile("b.txt", "x", new DateTime(2026, 3, 4, 23, 59, 0, DateTimeKind.Utc));

            WSearchApi search = new WSearchApi("x");
            search.SearchPath = folder;
            search.DateFrom = new DateTime(2026, 3, 5);

            Assert.Equal(new[] { atMidnight }, search.Search());
        }

        [Fact]
        public void Search_FutureDateToReachesTomorrow()
        {
            string now = AddFile("a.txt", "x", DateTime.UtcNow);
            AddFile("b.txt", "x", DateTime.UtcNow.AddDays(3));

            WSearchApi search = new WSearchApi("x");
            search.SearchPath = folder;
            // Although DateTo is months ahead, only the file stamped now is expected. The upper
            // bound must therefore let in the present and stop before three days from now.
            search.DateTo = DateTime.Now.AddMonths(11);

            Assert.Equal(new[] { now }, search.Search());
        }
    }
}
