// Stand-in for System.Data.SQLite, which has no Linux build: the connection, command, parameter,
// transaction, exception and TypeAffinity types that Quartz's AdoJobStore loads for its "SQLite"
// provider. Each wraps the matching type of Mono's own Mono.Data.Sqlite (over the system's
// libsqlite3), loaded at run time.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace System.Data.SQLite
{
    internal static class MonoSqlite
    {
        private const string Assembly = ", Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

        public static T Create<T>(string type) where T : class
        {
            return (T)Activator.CreateInstance(Type.GetType("Mono.Data.Sqlite." + type + Assembly, true));
        }
    }

    public enum TypeAffinity
    {
        Uninitialized = 0,
        Int64 = 1,
        Double = 2,
        Text = 3,
        Blob = 4,
        Null = 5,
        DateTime = 10,
        None = 11
    }

    /// <summary>
    /// Nothing in this stub ever throws this type. Errors from the wrapped Mono connection and
    /// command come up as Mono.Data.Sqlite's own exception type, whereas System.Data.SQLite raises
    /// SQLiteException. A catch for this type therefore sees none of them, but a catch for
    /// DbException still does.
    /// </summary>
    public class SQLiteException : DbException
    {
        public SQLiteException(string message) : base(message)
        {
        }

        public SQLiteException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class SQLiteConnection : DbConnection
    {
        internal DbConnection Inner { get; } = MonoSqlite.Create<DbConnection>("SqliteConnection");

        public SQLiteConnection()
        {
        }

        public SQLiteConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => Inner.ConnectionString;
            set => Inner.ConnectionString = value;
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Close() => Inner.Close();

        public override void Open() => Inner.Open();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SQLiteTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SQLiteCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class SQLiteTransaction : DbTransaction
    {
        private readonly SQLiteConnection connection;

        internal SQLiteTransaction(SQLiteConnection connection, DbTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal DbTransaction Inner { get; }

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        protected override DbConnection DbConnection => connection;

        public override void Commit() => Inner.Commit();

        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class SQLiteCommand : DbCommand
    {
        private readonly DbCommand inner = MonoSqlite.Create<DbCommand>("SqliteCommand");
        private readonly SQLiteParameterCollection parameters;
        private SQLiteConnection connection;
        private SQLiteTransaction transaction;

        public SQLiteCommand()
        {
            parameters = new SQLiteParameterCollection(inner.Parameters);
        }

        public SQLiteCommand(string commandText, SQLiteConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText
        {
            get => inner.CommandText;
            set => inner.CommandText = value;
        }

        public override int CommandTimeout
        {
            get => inner.CommandTimeout;
            set => inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => inner.CommandType;
            set => inner.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => inner.UpdatedRowSource;
            set => inner.UpdatedRowSource = value;
        }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SQLiteConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (SQLiteTransaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => parameters;

        public override void Cancel() => inner.Cancel();

        protected override DbParameter CreateDbParameter() => new SQLiteParameter();

        /// <summary>
        /// This returns the Mono reader as is, unlike System.Data.SQLite, which returns a
        /// SQLiteDataReader. Callers see it only as a DbDataReader.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => inner.ExecuteReader(behavior);

        public override int ExecuteNonQuery() => inner.ExecuteNonQuery();

        public override object ExecuteScalar() => inner.ExecuteScalar();

        public override void Prepare() => inner.Prepare();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class SQLiteParameter : DbParameter
    {
        internal DbParameter Inner { get; } = MonoSqlite.Create<DbParameter>("SqliteParameter");

        public SQLiteParameter()
        {
        }

        public SQLiteParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType
        {
            get => Inner.DbType;
            set => Inner.DbType = value;
        }

        public override ParameterDirection Direction
        {
            get => Inner.Direction;
            set => Inner.Direction = value;
        }

        public override bool IsNullable
        {
            get => Inner.IsNullable;
            set => Inner.IsNullable = value;
        }

        public override string ParameterName
        {
            get => Inner.ParameterName;
            set => Inner.ParameterName = value;
        }

        public override string SourceColumn
        {
            get => Inner.SourceColumn;
            set => Inner.SourceColumn = value;
        }

        public override bool SourceColumnNullMapping
        {
            get => Inner.SourceColumnNullMapping;
            set => Inner.SourceColumnNullMapping = value;
        }

        public override DataRowVersion SourceVersion
        {
            get => Inner.SourceVersion;
            set => Inner.SourceVersion = value;
        }

        public override object Value
        {
            get => Inner.Value;
            set => Inner.Value = value;
        }

        public override int Size
        {
            get => Inner.Size;
            set => Inner.Size = value;
        }

        public override void ResetDbType() => Inner.ResetDbType();
    }

    /// <summary>
    /// The command's parameters, kept in step with the Mono command's own collection.
    /// </summary>
    public class SQLiteParameterCollection : DbParameterCollection
    {
        private readonly List<SQLiteParameter> parameters = new List<SQLiteParameter>();
        private readonly DbParameterCollection inner;

        internal SQLiteParameterCollection(DbParameterCollection inner)
        {
            this.inner = inner;
        }

        public override int Count => parameters.Count;

        public override object SyncRoot => ((ICollection)parameters).SyncRoot;

        public override int Add(object value)
        {
            var parameter = (SQLiteParameter)value;
            parameters.Add(parameter);
            inner.Add(parameter.Inner);
            return parameters.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values)
            {
                Add(value);
            }
        }

        public override void Clear()
        {
            parameters.Clear();
            inner.Clear();
        }

        public override bool Contains(object value) => parameters.Contains(value as SQLiteParameter);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => ((ICollection)parameters).CopyTo(array, index);

        public override IEnumerator GetEnumerator() => parameters.GetEnumerator();

        public override int IndexOf(object value) => parameters.IndexOf(value as SQLiteParameter);

        public override int IndexOf(string parameterName) => parameters.FindIndex(p => p.ParameterName == parameterName);

        public override void Insert(int index, object value)
        {
            var parameter = (SQLiteParameter)value;
            parameters.Insert(index, parameter);
            inner.Insert(index, parameter.Inner);
        }

        public override void Remove(object value) => RemoveAt(IndexOf(value));

        public override void RemoveAt(int index)
        {
            parameters.RemoveAt(index);
            inner.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));

        protected override DbParameter GetParameter(int index) => parameters[index];

        protected override DbParameter GetParameter(string parameterName) => parameters.FirstOrDefault(p => p.ParameterName == parameterName);

        protected override void SetParameter(int index, DbParameter value)
        {
            parameters[index] = (SQLiteParameter)value;
            inner[index] = parameters[index].Inner;
        }

        protected override void SetParameter(string parameterName, DbParameter value) => SetParameter(IndexOf(parameterName), value);
    }
}
