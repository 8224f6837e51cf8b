// Stand-in for the Microsoft Jet 4.0 OLEDB provider, which exists on Windows only.
// It keeps the System.Data.OleDb names that Access.cs calls and hands the SQL on to
// Mono.Data.Sqlite: off Windows, MS_MASTER.mdb is a SQLite file whose tables keep the
// column order of the Access tables (columns declared INT are read back as Int32).
// Compiled into AccessDB only when the build does not run on Windows.
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        private readonly string _dataSource;
        private SqliteConnection _sqlite;

        /// <summary>
        /// Reads only Data Source and ignores Provider, which OleDbConnection requires.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int index = part.IndexOf('=');
                if (index > 0 && part.Substring(0, index).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    _dataSource = part.Substring(index + 1).Trim();
                }
            }
        }

        public ConnectionState State
        {
            get { return _sqlite == null ? ConnectionState.Closed : _sqlite.State; }
        }

        public void Open()
        {
            // Jet fails on a missing file; SQLite would create an empty one.
            if (_dataSource == null || !File.Exists(_dataSource))
            {
                throw new InvalidOperationException("Could not find file '" + _dataSource + "'.");
            }
            _sqlite = new SqliteConnection("Data Source=" + _dataSource);
            _sqlite.Open();
        }

        public void Close()
        {
            if (_sqlite != null)
            {
                _sqlite.Close();
            }
        }

        public void Dispose()
        {
            if (_sqlite != null)
            {
                _sqlite.Dispose();
                _sqlite = null;
            }
        }

        /// <summary>
        /// Fails before Open here, unlike OleDbConnection.CreateCommand.
        /// </summary>
        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(_sqlite.CreateCommand());
        }
    }

    public class OleDbCommand
    {
        private readonly SqliteCommand _command;

        internal OleDbCommand(SqliteCommand command)
        {
            _command = command;
        }

        public string CommandText
        {
            get { return _command.CommandText; }
            set { _command.CommandText = value; }
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(_command.ExecuteReader());
        }
    }

    public class OleDbDataReader
    {
        private readonly SqliteDataReader _reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public object GetValue(int ordinal)
        {
            return _reader.GetValue(ordinal);
        }

        public void Close()
        {
            _reader.Close();
        }
    }
}
