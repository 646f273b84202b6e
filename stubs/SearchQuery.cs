// Stand-in for the query engine of the Windows Search OLE DB provider. It parses the Windows Search
// SQL that WindowsSearch.WSearchApi builds and runs it over the files of the local file system:
//   SELECT [TOP n] System.ItemURL FROM SystemIndex [WHERE condition]
//   [ORDER BY System.DateModified [ASC|DESC]]
// where the condition joins terms with AND, AND NOT and OR (AND binding tighter) and a term is
// CONTAINS (*,'text'), SCOPE='folder', System.FileExtension = '.ext' or
// System.DateModified >, >= or < 'y-m-d'. What it cannot run throws an OleDbException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Search.Interop;

namespace System.Data.OleDb
{
    internal sealed class SearchQuery
    {
        // Hidden files and folders are not indexed, nor are those flagged NotContentIndexed.
        private static readonly EnumerationOptions indexedFiles = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.NotContentIndexed
        };

        private readonly string[] tokens;
        private readonly List<string> scopes = new List<string>();
        private int position;

        private SearchQuery(string sql)
        {
            // A token is a quoted literal (quotes doubled inside), a word, >= or one other character.
            tokens = Regex.Matches(sql, @"'(?:[^']|'')*'|[\w.]+|>=|[^\s\w]").Select(m => m.Value).ToArray();
        }

        /// <summary>
        /// Runs a query and returns the System.ItemURL of each item it matches
        /// </summary>
        internal static List<string> Run(string sql)
        {
            return new SearchQuery(sql).Run();
        }

        private List<string> Run()
        {
            Expect("SELECT");
            int top = int.MaxValue;
            if (Accept("TOP") && !int.TryParse(Next(), NumberStyles.None, CultureInfo.InvariantCulture, out top))
            {
                throw Refuse("TOP needs a number");
            }

            Expect("System.ItemURL");
            Expect("FROM");
            if (!Accept(SearchCatalog.Name))
            {
                throw Refuse("there is no catalog named " + Peek());
            }

            Func<FileInfo, bool> condition = file => true;
            if (Accept("WHERE"))
            {
                condition = Or();
            }

            bool ordered = Accept("ORDER");
            bool descending = false;
            if (ordered)
            {
                Expect("BY");
                Expect("System.DateModified");
                descending = Accept("DESC");
                if (!descending)
                {
                    Accept("ASC");
                }
            }

            if (position < tokens.Length)
            {
                throw Refuse("unexpected " + Peek());
            }

            // A query that names a SCOPE searches the files under it; else the catalog's folders.
            IEnumerable<string> folders = scopes.Count > 0
                ? scopes
                : SearchCatalog.SystemIndex.IncludedFolders.Select(FolderPath);
            IEnumerable<FileInfo> items = folders.Where(Directory.Exists)
                .SelectMany(folder => new DirectoryInfo(folder).EnumerateFiles("*", indexedFiles))
                .DistinctBy(file => file.FullName)
                .Where(condition);
            if (ordered)
            {
                items = descending
                    ? items.OrderByDescending(file => file.LastWriteTimeUtc)
                    : items.OrderBy(file => file.LastWriteTimeUtc);
            }

            return items.Take(top).Select(file => "file:" + file.FullName.Replace('\\', '/')).ToList();
        }

        private Func<FileInfo, bool> Or()
        {
            Func<FileInfo, bool> condition = And();
            while (Accept("OR"))
            {
                Func<FileInfo, bool> left = condition;
                Func<FileInfo, bool> right = And();
                condition = file => left(file) || right(file);
            }

            return condition;
        }

        private Func<FileInfo, bool> And()
        {
            Func<FileInfo, bool> condition = Term();
            while (Accept("AND"))
            {
                bool negated = Accept("NOT");
                Func<FileInfo, bool> left = condition;
                Func<FileInfo, bool> right = Term();
                condition = file => left(file) && right(file) != negated;
            }

            return condition;
        }

        private Func<FileInfo, bool> Term()
        {
            if (Accept("CONTAINS"))
            {
                Expect("(");
                Expect("*");
                Expect(",");
                string text = Literal();
                Expect(")");
                return file => File.ReadAllText(file.FullName).Contains(text, StringComparison.OrdinalIgnoreCase);
            }

            if (Accept("SCOPE"))
            {
                Expect("=");
                string folder = FolderPath(Literal());
                scopes.Add(folder);
                return file => file.FullName.StartsWith(folder, StringComparison.Ordinal);
            }

            if (Accept("System.FileExtension"))
            {
                Expect("=");
                string extension = Literal();
                return file => string.Equals(file.Extension, extension, StringComparison.OrdinalIgnoreCase);
            }

            if (Accept("System.DateModified"))
            {
                string comparison = Next();
                string literal = Literal();
                DateTime date;
                if (!DateTime.TryParseExact(literal, "yyyy-M-d", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
                {
                    throw Refuse("'" + literal + "' is not a date");
                }

                switch (comparison)
                {
                    case ">":
                        return file => file.LastWriteTimeUtc > date;
                    case ">=":
                        return file => file.LastWriteTimeUtc >= date;
                    case "<":
                        return file => file.LastWriteTimeUtc < date;
                }

                throw Refuse("unknown comparison " + comparison);
            }

            throw Refuse("expected a condition but found " + Peek());
        }

        /// <summary>
        /// The full path of a folder given as a path or a file: URL, ending in a separator
        /// </summary>
        private static string FolderPath(string pathOrUrl)
        {
            string path = Path.GetFullPath(pathOrUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                ? new Uri(pathOrUrl).LocalPath
                : pathOrUrl);
            return Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
        }

        private string Literal()
        {
            string token = Next();
            if (token.Length < 2 || token[0] != '\'' || token[token.Length - 1] != '\'')
            {
                throw Refuse("expected a quoted value but found " + token);
            }

            return token.Substring(1, token.Length - 2).Replace("''", "'");
        }

        private string Peek()
        {
            return position < tokens.Length ? tokens[position] : "the end of the query";
        }

        private string Next()
        {
            string token = Peek();
            position++;
            return token;
        }

        private bool Accept(string word)
        {
            if (position < tokens.Length && string.Equals(tokens[position], word, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }

            return false;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
            {
                throw Refuse("expected " + word + " but found " + Peek());
            }
        }

        private static OleDbException Refuse(string reason)
        {
            return new OleDbException("The query cannot be run: " + reason);
        }
    }
}
