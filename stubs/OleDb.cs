// Stand-in for the Windows Search OLE DB provider (Provider=Search.CollatorDSO) behind the
// System.Data.OleDb classes, which work on Windows only. It holds only the members that
// WindowsSearch.WSearchApi uses, and runs its queries with SearchQuery over the local file system.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        public OleDbConnection(string connectionString)
        {
        }

        public ConnectionState State { get; private set; }

        public void Open()
        {
            State = ConnectionState.Open;
        }

        public void Close()
        {
            State = ConnectionState.Closed;
        }
    }

    public class OleDbCommand
    {
        private readonly string commandText;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            commandText = cmdText;
        }

        /// <summary>
        /// Runs the query and returns one column, System.ItemURL, with a row per matching item
        /// </summary>
        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(SearchQuery.Run(commandText));
        }
    }

    public class OleDbDataReader : IDisposable
    {
        private const string ItemUrlColumn = "System.ItemURL";

        private readonly List<string> itemUrls;
        private int row = -1;

        internal OleDbDataReader(List<string> itemUrls)
        {
            this.itemUrls = itemUrls;
        }

        public bool HasRows
        {
            get { return itemUrls.Count > 0; }
        }

        public int FieldCount
        {
            get { return 1; }
        }

        public bool Read()
        {
            row++;
            return row < itemUrls.Count;
        }

        public bool IsDBNull(int ordinal)
        {
            return GetValue(ordinal) == null;
        }

        public object GetValue(int ordinal)
        {
            CheckOrdinal(ordinal);
            return itemUrls[row];
        }

        public Type GetFieldType(int ordinal)
        {
            CheckOrdinal(ordinal);
            return typeof(string);
        }

        public string GetName(int ordinal)
        {
            CheckOrdinal(ordinal);
            return ItemUrlColumn;
        }

        // The rows are held in memory, so closing has nothing to release.
        public void Close()
        {
        }

        public void Dispose()
        {
        }

        private static void CheckOrdinal(int ordinal)
        {
            if (ordinal != 0)
            {
                throw new IndexOutOfRangeException(ItemUrlColumn + " is the only column");
            }
        }
    }

    public sealed class OleDbException : ExternalException
    {
        // DB_E_ERRORSINCOMMAND: the command text could not be run.
        private const int ErrorsInCommand = unchecked((int)0x80040E14);

        internal OleDbException(string message)
            : base(message, ErrorsInCommand)
        {
            Errors = new[] { new OleDbError(message, ErrorsInCommand) };
        }

        public IReadOnlyList<OleDbError> Errors { get; }
    }

    public sealed class OleDbError
    {
        internal OleDbError(string message, int nativeError)
        {
            Message = message;
            NativeError = nativeError;
        }

        public string Message { get; }

        public int NativeError { get; }

        public string Source
        {
            get { return "Search.CollatorDSO"; }
        }

        // 42000: syntax error or access violation.
        public string SQLState
        {
            get { return "42000"; }
        }
    }
}
