using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;

using Microsoft.Search.Interop;
using System.IO;

namespace WindowsSearch
{
    public class WSearchApi
    {
        // Connection string needed to connect to Windows Search
        private const string connectionString = "Provider=Search.CollatorDSO;" +
            "Extended Properties=\"Application=Windows\"";

        public class SearchCondition
        {
            public string SearchString { get; set; }
            public ConditionPredicates SearchPredicates { get; set; }

            public enum ConditionPredicates { NOT, AND, OR };

            public SearchCondition(string searchString, ConditionPredicates searchPredicate)
            {
                // For a null or empty string, both properties keep their defaults: SearchString
                // stays null and the predicate becomes NOT (0). getWhere skips such entries.
                if (!string.IsNullOrEmpty(searchString))
                {
                    this.SearchString = searchString;
                    this.SearchPredicates = searchPredicate;
                }
            }

            /// <summary>
            /// The order must match the enum values NOT=0, AND=1, OR=2. NOT maps to "AND NOT"
            /// because Windows Search needs a left-hand term to negate.
            /// </summary>
            private static string[] predicateStrings = { "AND NOT", "AND", "OR" };

            public static string predicateToString(ConditionPredicates predicate)
            {
                // Casting any value outside the table's range (for example, a value cast from an
                // int) falls back to "AND" instead of throwing.
                string predicateString = predicateStrings[(int)ConditionPredicates.AND];

                if (predicateStrings.Length > (int)predicate )
                {
                    predicateString = predicateStrings[(int)predicate];
                }

                return predicateString;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="SearchString"></param>
        public WSearchApi(string SearchString)
        {
            SearchStrings = new List<SearchCondition>(); 
            if ( !string.IsNullOrEmpty(SearchString))
            {
                // The constructor's string becomes the first condition. AND is used because the
                // predicate of a first term is never emitted.
                SearchStrings.Add(new SearchCondition(SearchString,SearchCondition.ConditionPredicates.AND));
            }
            
            ItemCount = -1;
            SearchPath = null;
            FileExtension = null;

        }

        /// <summary>
        /// Number of rows to retrieve
        /// </summary>
        public int ItemCount { get; set; }

        private string _searchPath;

        /// <summary>
        /// Path to search - files must be indexed
        /// </summary>
        public string SearchPath
        {
            get { return _searchPath; }

            set { _searchPath = value;
                  // Every assignment also tries to add the folder to the index. The result is
                  // ignored, so the path is stored even if indexing fails.
                  IndexInputPath(value);
            }
        }

        //
        // Input: A path in URI format (i.e. with no back slashes).
        //
        private bool IndexInputPath(string value)
        {
            // Null, empty or nonexistent paths return false without touching the index.
            bool bRetVal = false;

            if (!string.IsNullOrEmpty(value))
            {
                if (System.IO.Directory.Exists(value))
                {
                    // Check if folder attributes = "Not Content Indexed". 
                    DirectoryInfo di = new DirectoryInfo(value);
                    FileAttributes diAttributes = di.Attributes;

                    if ((diAttributes & System.IO.FileAttributes.NotContentIndexed) == System.IO.FileAttributes.NotContentIndexed)
                    {
                        // The flag is known to be set here, so XOR clears it. Re-reading the
                        // attributes then confirms that the file system accepted the change.
                        di.Attributes = diAttributes ^ System.IO.FileAttributes.NotContentIndexed;

                        if ((di.Attributes & System.IO.FileAttributes.NotContentIndexed) !=
                                 System.IO.FileAttributes.NotContentIndexed)
                        {
                            // Any failure in the Uri or Search COM calls returns false. The
                            // NotContentIndexed attribute stays cleared even then.
                            try
                            {
                                // Calculate the URI to add into the index.
                                Uri uri = new Uri(value);
                                string uriItemPath = uri.AbsoluteUri;

                                CSearchManager oSearchManager = new CSearchManagerClass();
                                // Get a crawl scope manager, we use this to add an inclusion rule;
                                ISearchCatalogManager oCatalogManager = oSearchManager.GetCatalog("SystemIndex");

                                CSearchCrawlScopeManager oScopeManager = oCatalogManager.GetCrawlScopeManager();

                                // Adds an inclusion rule (fInclude=1) that overrides rules on
                                // child URLs (fOverrideChildren=1), with no follow flags. SaveAll
                                // is required for the rule to persist.
                                oScopeManager.AddUserScopeRule(uriItemPath, 1, 1, 0);
                                oScopeManager.SaveAll();

                                bRetVal = true;
                            }

                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        // The folder is not marked NotContentIndexed, so it counts as indexable
                        // and no scope rule is added.
                        bRetVal = true;
                    }
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Index a location so that it can be searched
        /// </summary>
        /// <param name="directory">Directory to index</param>
        /// <returns>True if succesful</returns>
        public bool IndexLocation(string directory)
        {
            return IndexInputPath(directory);
        }

        private string _fileExtension;

        /// <summary>
        /// The file extension to search for
        /// if value is null then all file types are returned
        /// </summary>
        public string FileExtension
        {
            get { return _fileExtension; }
            set { _fileExtension = ProcessInputExtension(value); }
        }

        //
        // Input: A file extension formatted as ".ext" or "ext".
        // The method inserts "." if it is not contained in the input.
        //
        private string ProcessInputExtension(string value)
        {
            string fileExtension = "";

            // Null or empty becomes null, which getWhere treats as "all file types". Any other
            // value gets a leading dot: "txt" becomes ".txt".
            if (!string.IsNullOrEmpty(value))
            {
                if (!value.StartsWith(".")) 
                {
                    fileExtension = "." + value;
                }
                else
                {
                    fileExtension = value;
                }
            }
            else
            {
                fileExtension = null;
            }

            return fileExtension;
        }

        /// <summary>
        /// The date from which to search from - Inclusive
        /// </summary>
        public DateTime DateFrom { get; set; }

        /// <summary>
        /// The date from to search until - Inclusive
        /// </summary>
        public DateTime DateTo { get; set; }

        private string _order;

        /// <summary>
        /// The order in which to return files ordered by modified date
        /// </summary>
        public bool OrderDescending
        {
            // Until this is set, _order is null. The getter then reports false, and getOrder emits
            // no direction, leaving the order to the provider's default.
            set { _order = value ? "DESC" : "ASC"; }

            get { if (_order == "DESC") { return true; } else { return false; } }
        }

        /// <summary>
        /// Query generated from searchstrings and options
        /// </summary>
        public string Query
        {
            // The getter always rebuilds from the current options, so a value given to the setter
            // is overwritten on the next read and is never what Search runs.
            get { return _query = BuildQuery(); }
            set { _query = value; }
        }

        /// <summary>
        /// The locations to search from
        /// SystemIndex is the default location and will search everything currently indexed
        /// </summary>
        public string FromLocation
        {
            get
            {
                // A null or empty location is replaced by SystemIndex on read and stored, so the
                // FROM clause is never empty.
                if (string.IsNullOrEmpty(_fromLocation))
                {
                    _fromLocation = "SystemIndex";
                }

                return _fromLocation;
            }
            set
            {
                _fromLocation = value;
            }
        }

        public List<SearchCondition> SearchStrings { get; set; }

        private string _query;        
        private string _fromLocation;

        /// <summary>
        /// Executes the search
        /// </summary>
        /// <returns>An array of path to files containing the search string</returns>
        public string[] Search()
        {
            // The query is built once per Search call, from the options as they stand at that
            // moment.
            return ExecuteQuery(Query).ToArray();
        }

        public bool AddSearchCondition(string searchString, SearchCondition.ConditionPredicates searchPredicate)
        {
            bool bRetVal = false;

            // A NOT condition cannot be first. With an empty left side, appendCondition drops the
            // predicate, so the negation would silently turn into a positive match.
            if (!string.IsNullOrEmpty(searchString) && 
                ( SearchStrings.Count > 0 || searchPredicate != SearchCondition.ConditionPredicates.NOT))
            {
                SearchStrings.Add(new SearchCondition(searchString, searchPredicate));
                bRetVal = true;
            }

            return bRetVal;
        }

        /// <summary>
        /// Executest a query and returns the results as a list of strings
        /// The strings would be a collection of the column values contained
        /// in the returned result set
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private List<string> ExecuteQuery(string query)
        {
            // results list of strings to be returned
            List<string> results = new List<string>();

            // OLE DB connection to Windows Search
            OleDbConnection connection = new OleDbConnection(connectionString);

            // Simple query
            OleDbCommand command = new OleDbCommand(query, connection);
            
            // Holds the results
            OleDbDataReader reader = null;

            try
            {
                // Only OleDbException is caught: the rows read so far (or none) are returned. Any
                // other exception propagates after the finally block closes the reader and
                // connection.
                connection.Open();

                // Execute the query.
                reader = command.ExecuteReader();

                // Iterate over any rows returned, and display the results
                if (reader.HasRows)
                {
                    string sResult = "";
                    while (reader.Read())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (!reader.IsDBNull(i))
                            {
                                // Multi-valued properties come back as object[], and each element
                                // is handled separately.
                                object[] list = reader.GetValue(i) as object[];
                                if (list != null)
                                {
                                    foreach (object o in list)
                                    {
                                        sResult = o.ToString();
                                        if (!string.IsNullOrEmpty(sResult))
                                        {
                                            results.Add(sResult);
                                        }
                                    }
                                }
                                else
                                {
                                    sResult = reader.GetValue(i).ToString();
                                    // Empty values are skipped, so the result holds one entry per
                                    // non-empty value, not per row.
                                    if (!string.IsNullOrEmpty(sResult))
                                    {
                                        results.Add(sResult);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (OleDbException)
            {
            }
            finally
            {
                // Release resources held by the OleDbDataReader.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                // Close the OLE DB connection.
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }

            return results;
        }

        /// <summary>
        /// Displays all the column values returned from a data reader
        /// </summary>
        /// <param name="myDataReader"></param>
        /// <param name="count"></param>
        /// <param name="alignment"></param>
        /// <param name="chapterDepth"></param>
        private void DisplayReader(OleDbDataReader myDataReader, ref uint count, uint alignment, Int32 chapterDepth)
        {
            try
            {
                StringBuilder padString = new StringBuilder((int)alignment);
                padString.Append(' ', (int)alignment);

                // Display these results with the same number of columns/padString.
                while (myDataReader.Read())
                {
                    StringBuilder subRowString = new StringBuilder(padString.ToString());

                    // Iterate over the columns.
                    for (int i = 0; i < myDataReader.FieldCount; i++)
                    {
                        if (myDataReader.IsDBNull(i))
                            subRowString.Append("NULL;");
                        else
                        {
                            object[] list = myDataReader.GetValue(i) as object[];
                            if (list != null)
                            {
                                bool bFirst = true;
                                subRowString.Append('[');
                                foreach (object o in list)
                                {
                                    if (bFirst == true)
                                        bFirst = false;
                                    else
                                        subRowString.Append(", ");

                                    subRowString.Append(o);
                                }
                                subRowString.Append(']');
                            }
                            else if (myDataReader.GetFieldType(i).ToString() != "System.Data.IDataReader")
                                subRowString.Append(myDataReader.GetValue(i));
                            else
                                subRowString.Append(myDataReader.GetName(i));

                            subRowString.Append(';');
                        }
                    }
                    // Display the column values for this row.
                    if (chapterDepth >= 0)
                    {
                        Console.WriteLine(subRowString);
                        ++count;
                    }

                    // If this field has a chapter value, use recursion to retrieve
                    // and display those results.
                    for (int i = 0; i < myDataReader.FieldCount; i++)
                    {
                        // Chapter (nested rowset) columns are recognised by their field type name
                        // being IDataReader.
                        if (myDataReader.GetFieldType(i).ToString() == "System.Data.IDataReader")
                        {
                            OleDbDataReader subReader = myDataReader.GetValue(i) as OleDbDataReader;
                            // The recursion indents nested rows by 8 more spaces and lowers
                            // chapterDepth. Rows are printed only while the depth is 0 or more,
                            // but the recursion continues below that.
                            DisplayReader(subReader, ref count, alignment + 8, chapterDepth - 1);
                        }
                    }
                }
            }
            finally
            {
                // The reader is closed here, including nested chapter readers, so callers must not
                // reuse it afterwards.
                myDataReader.Close();
                myDataReader.Dispose();
            }
        }

        /// <summary>
        /// Executes a query and displays the results
        /// This is used for testing queries
        /// </summary>
        /// <param name="query"></param>
        /// <param name="chapterDepth"></param>
        private void ExecuteQuery(string query, Int32 chapterDepth)
        {
            OleDbConnection connection = new OleDbConnection(connectionString);

            OleDbCommand command = new OleDbCommand(query, connection);

            // Holds the results
            OleDbDataReader reader = null;

            try
            {
                Console.WriteLine("Query=" + query);
                connection.Open();
                reader = command.ExecuteReader();

                // Returning here still runs the finally block, which closes the reader and
                // connection.
                if (!reader.HasRows)
                {
                    Console.WriteLine("Query returned 0 rows!");
                    return;
                }

                uint count = 0;
                DisplayReader(reader, ref count, 0, chapterDepth);
                Console.WriteLine("Rows+Chapters=" + count);
            }

            catch (OleDbException ex)
            {
                // Display the detail OLE DB errors that are available.
                Console.WriteLine("Got OleDbException, error code is 0x{0:X}L", ex.ErrorCode);
                Console.WriteLine("Exception details:");
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    Console.WriteLine(
                     "\tError " + i + "\n" +
                     "\t\tMessage: " + ex.Errors[i].Message + "\n" +
                     "\t\tNative: " + ex.Errors[i].NativeError.ToString() + "\n" +
                     "\t\tSource: " + ex.Errors[i].Source + "\n" +
                     "\t\tSQL: " + ex.Errors[i].SQLState + "\n"
                    );
                }
                Console.WriteLine(ex.ToString());
            }

            finally
            {
                // Release resources held by the OleDbDataReader.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                // Close the OLE DB connection.
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Builds the sql query from row conditions
        /// </summary>
        /// <returns></returns>
        private string BuildQuery()
        {
            string SELECT = getSelect();
            string FROM = getFrom();
            string WHERE = getWhere();
            string ORDER = getOrder();

            string query = getQuery(SELECT, FROM, WHERE, ORDER);
            return query;
        }

        private string getQuery(string SELECT, string FROM, string WHERE, string ORDER)
        {
            string query = "";

            // A missing SELECT or FROM yields an empty query. WHERE and ORDER are appended only
            // when non-empty.
            if (SELECT != null
                && FROM != null
                && SELECT.Length > 0
                && FROM.Length > 0)
            {
                query = SELECT + " " + FROM;

                if (WHERE != null
                    && WHERE.Length > 0)
                {
                    query += " " + WHERE;
                }

                if ( ORDER != null
                     && ORDER.Length > 0)
                {
                    query += " " + ORDER;
                }
            }

            return query;
        }

        private string getOrder()
        {
            string ORDER = "ORDER BY ";
            // Results are always sorted by modification date. Only the direction varies.
            ORDER += "System.DateModified";

            if (!string.IsNullOrEmpty(_order))
            {
                ORDER += " " + _order;
            }

            return ORDER;
        }

        private string getWhere()
        {
            string WHERE = "WHERE ";
            string condition = "";
            string last_predicates = "";
            
            // date ranges
            if (DateFrom != DateTime.MinValue)
            {
                // Compared from midnight of DateFrom inclusive, so an item stamped exactly at that
                // midnight is matched.
                condition = appendCondition(condition, "System.DateModified >= '" + parseTime(DateFrom, DateTime.Now.Year, 1, 1) + "'");
            }

            if (DateTo != DateTime.MinValue)
            {
                // The comparison below is strict and uses a date-only string. Adding one day makes
                // DateTo cover its whole day: DateTo 2020-03-05 gives "< '2020-3-6'".
                DateTime DateToBufferd = DateTo.AddDays(1);
                DateTime currentDate = DateTime.Now.AddDays(1);
                condition = appendCondition(condition, "System.DateModified < '" + parseTime(DateToBufferd, currentDate.Year, currentDate.Month, currentDate.Day) + "'");
            }

            // check if file extension is set
            if (_fileExtension != null)
            {
                condition = appendCondition(condition, "System.fileextension = '" + escapeLiteral(_fileExtension) + "'");
            }

            // check if search path is set
            if (!string.IsNullOrEmpty(SearchPath))
            {
                // SCOPE restricts results to items under this path in the index.
                condition = appendCondition(condition, "SCOPE='" + escapeLiteral(SearchPath) + "'");
            }

            // This captures only the non-text filters, before any CONTAINS terms are appended, so
            // it can be repeated after each OR.
            last_predicates = condition;

            // add search string
            if (SearchStrings.Count > 0)
            {
                foreach(var sc in SearchStrings)
                {
                    if (!string.IsNullOrEmpty(sc.SearchString))
                    {
                        condition = appendCondition(condition, "CONTAINS (*,'" + escapeLiteral(sc.SearchString) + "')", sc.SearchPredicates);

                        // AND binds tighter than OR, so the filters built so far (dates,
                        // extension, scope) are ANDed again after an OR term. That keeps them
                        // applying to both branches. Example: filter F, then "a" AND, then "b" OR
                        // gives "F AND CONTAINS(*,'a') OR CONTAINS(*,'b') AND F".
                        if (sc.SearchPredicates == SearchCondition.ConditionPredicates.OR
                            && !string.IsNullOrEmpty(last_predicates))
                        {
                            condition = appendCondition(condition, last_predicates);
                        }
                    }
                }
            }

            // With no condition there is no WHERE clause, so getQuery leaves it out.
            return condition.Length > 0 ? WHERE + condition : "";
        }      

        private static string escapeLiteral(string value)
        {
            // Doubling single quotes keeps a value inside its SQL string literal. Example: O'Neil
            // becomes 'O''Neil'.
            return value.Replace("'", "''");
        }

        private string getFrom()
        {
            string FROM = "FROM ";
            FROM += FromLocation;

            return FROM;
        }

        private string getSelect()
        {
            string SELECT = "SELECT ";

            // if item count is set
            if (ItemCount >= 0)
            {
                // The default ItemCount of -1 means no TOP clause. A value of 0 yields "TOP 0",
                // which returns no rows.
                SELECT += "TOP " + ItemCount.ToString() + " ";
            }

            SELECT += "System.ItemURL";

            return SELECT;
        }

        private string appendCondition(string first, string second, SearchCondition.ConditionPredicates conditionPredicate)
        {
            string condition = "";

            if (first != null)
            {
                condition = first;

                // A null second part leaves first unchanged. An empty first part takes second
                // alone, with no predicate.
                if (second != null)
                {
                    if ((first.Length > 0) && (second.Length > 0))
                    {
                        string sPredicate = SearchCondition.predicateToString(conditionPredicate);
                        condition = condition + " " + sPredicate + " " + second;
                    }
                    else
                    {
                        // if first is empty
                        condition = condition + second;
                    }
                }
            }

            return condition;
        }

        private string appendCondition(string first, string second)
        {
            return appendCondition(first, second, SearchCondition.ConditionPredicates.AND);
        }

        private string parseTime(DateTime date, int defaultYear, int defaultMonth, int defaultDay)
        {
            string time = "";

            // Dates after tomorrow plus one hour take the else branch, which uses the default date
            // whole, so a DateTo in the future reaches tomorrow.
            if ((date > DateTime.MinValue) && (date <= DateTime.Now.AddDays(1).AddHours(1)))
            {
                // A DateTime's year, month and day are always at least 1, so the default branches
                // here are not reached.
                if (date.Year > 0)
                {
                    time += date.Year.ToString() + "-";
                }
                else
                {
                    time += defaultYear.ToString() + "-";
                }

                if (date.Month > 0)
                {
                    time += date.Month.ToString() + "-";
                }
                else
                {
                    time += defaultMonth + "-";
                }

                if (date.Day > 0)
                {
                    time += date.Day.ToString();
                }
                else
                {
                    time += defaultDay;
                }
            }
            else
            {
                time += defaultYear.ToString() + "-";
                time += defaultMonth.ToString() + "-";
                time += defaultDay;
            }

            return time;
        }
    }
}
