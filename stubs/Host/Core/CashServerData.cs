// Stand-in for the host's server entities and storage base (Brarovo.CashServer.Data, Brarovo.CashServer.LinqToDB): SQLite through linq2db.
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brarovo.Framework.Common.XmlSerialization.DeserializationContexts;
using Brarovo.Framework.Data;
using global::LinqToDB;
using global::LinqToDB.Data;
using global::LinqToDB.DataProvider.SQLite;
using global::LinqToDB.Mapping;
using log4net;
using Microsoft.Data.Sqlite;

namespace Brarovo.CashServer.Data
{
    /// <summary>Base of entities the server sends to the front.</summary>
    public abstract class ServerEntity : Entity
    {
        protected static Brarovo.CashServer.Services.ServiceFactory Services
        {
            get { return Brarovo.CashServer.Services.ServiceFactory.Instance; }
        }

        /// <summary>Copies the persisted identity of the source (its Id) to this entity.</summary>
        protected void ReadPersistedEntityFields(object source)
        {
            var withId = source as IWithId<Guid>;
            if (withId != null)
            {
                Id = withId.Id;
            }
        }
    }

    /// <summary>Marks a server entity that is a root of the server's entity graph.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ServerRootEntityAttribute : Attribute
    {
    }

    /// <summary>A front entity filled from its server data object.</summary>
    public interface IRmsAssignable<in TSource>
    {
        void ConvertFrom(TSource source, IDeserializationContext cache);
    }

    /// <summary>How a data context holds the storage lock.</summary>
    public enum AccessMode
    {
        Read,
        ReadWrite
    }

    /// <summary>The schema version row of a versioned database.</summary>
    [Table(Name = "DBVersion")]
    public class DBVersion
    {
        public const int CurrentVersion = 1;

        [PrimaryKey]
        [Column]
        public int Id { get; set; }
    }

    /// <summary>A linq2db connection to one SQLite database file, holding the storage lock while open.</summary>
    public abstract class VersionedDbDataContext : DataConnection
    {
        private readonly ReaderWriterLockSlim syncObject;
        private readonly AccessMode mode;

        protected readonly string databaseFilePath;

        protected VersionedDbDataContext(DbConnection connection, ReaderWriterLockSlim syncObject, AccessMode mode, TextWriter logStream)
            : base(SQLiteTools.GetDataProvider(SQLiteProvider.Microsoft), connection)
        {
            this.syncObject = syncObject;
            this.mode = mode;
            databaseFilePath = connection.DataSource;
            Enter();
        }

        protected VersionedDbDataContext(
            Brarovo.CashServer.LinqToDB.IPooledDbConnection<DbConnection, DbTransaction, DbCommand> pooledDbConnection,
            ReaderWriterLockSlim syncObject,
            AccessMode mode,
            TextWriter logStream)
            : this(pooledDbConnection.Connection, syncObject, mode, logStream)
        {
        }

        protected ILog Logger { get; } = LogManager.GetLogger(typeof(VersionedDbDataContext));

        /// <summary>Copies an old SqlCe database into this one; the base has nothing to copy.</summary>
        protected virtual void CopyDataFromSqlCeToSQLite(string connectionStringSqlCe)
        {
        }

        /// <summary>
        /// Fills a new database: a table for the version row and for every <see cref="ITable{T}"/>
        /// property of the context. The data of an old SqlCe database of the same name is copied
        /// over when one exists (it is then set aside); otherwise the current version row is written.
        /// </summary>
        internal void CreateDatabase(string sqlCeDatabaseFile)
        {
            this.CreateTable<DBVersion>();
            var createTable = typeof(VersionedDbDataContext).GetMethod(nameof(CreateTableOf), BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var table in GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(ITable<>)))
            {
                createTable.MakeGenericMethod(table.PropertyType.GetGenericArguments()).Invoke(this, null);
            }

            if (File.Exists(sqlCeDatabaseFile))
            {
                CopyDataFromSqlCeToSQLite("Data Source=" + sqlCeDatabaseFile);
                File.Move(sqlCeDatabaseFile, sqlCeDatabaseFile + ".copied");
            }
            else
            {
                this.Insert(new DBVersion { Id = DBVersion.CurrentVersion });
            }
        }

        private void CreateTableOf<T>()
            where T : class
        {
            this.CreateTable<T>();
        }

        /// <summary>Closing (also done by Dispose) releases the storage lock.</summary>
        public override void Close()
        {
            base.Close();
            Exit();
        }

        private void Enter()
        {
            if (syncObject == null)
            {
                return;
            }

            if (mode == AccessMode.ReadWrite)
            {
                syncObject.EnterWriteLock();
            }
            else
            {
                syncObject.EnterReadLock();
            }
        }

        private void Exit()
        {
            if (syncObject == null)
            {
                return;
            }

            if (mode == AccessMode.ReadWrite)
            {
                if (syncObject.IsWriteLockHeld)
                {
                    syncObject.ExitWriteLock();
                }
            }
            else if (syncObject.IsReadLockHeld)
            {
                syncObject.ExitReadLock();
            }
        }
    }

    /// <summary>A storage of one SQLite database file in its own folder; hands out data contexts.</summary>
    public abstract class BaseDataStorage<TContext> : IDisposable
        where TContext : VersionedDbDataContext
    {
        private readonly string storageDirectory;

        protected BaseDataStorage(string storageDirectory)
        {
            this.storageDirectory = storageDirectory;
            Log = LogManager.GetLogger(GetType());
        }

        protected abstract string DbName { get; }

        protected abstract string SubFolderName { get; }

        protected ILog Log { get; }

        protected ReaderWriterLockSlim Sync { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        protected TextWriter DbLog
        {
            get { return null; }
        }

        protected string DatabaseFilePath
        {
            get { return Path.Combine(storageDirectory, SubFolderName, DbName + ".db"); }
        }

        /// <summary>
        /// Creates the database folder (and drops the old file when asked), and the database with its
        /// tables when there is none yet.
        /// </summary>
        protected void PrepareEnvironment(bool recreate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DatabaseFilePath));
            if (recreate && File.Exists(DatabaseFilePath))
            {
                File.Delete(DatabaseFilePath);
            }

            if (!File.Exists(DatabaseFilePath))
            {
                using (var context = GetDataContext(GetConnection(), AccessMode.ReadWrite))
                {
                    context.CreateDatabase(Path.ChangeExtension(DatabaseFilePath, ".sdf"));
                }
            }
        }

        /// <summary>Moves the current database aside (when asked) and starts an empty one.</summary>
        protected void RecreateDatabaseAndTryRestoreDatabaseData(bool backupExisting)
        {
            if (backupExisting && File.Exists(DatabaseFilePath))
            {
                var backupPath = DatabaseFilePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
                File.Move(DatabaseFilePath, backupPath);
            }

            PrepareEnvironment(true);
        }

        protected DbConnection GetConnection()
        {
            // No pooling: a pooled connection would keep using a database file after it is moved aside.
            return new SqliteConnection("Data Source=" + DatabaseFilePath + ";Pooling=False");
        }

        protected abstract TContext GetDataContext(DbConnection connection, AccessMode mode);

        /// <summary>Nothing is held between contexts (each has its own connection), so nothing is released.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>An entity or operation broke a rule of the host; the message is shown to the user.</summary>
    [Serializable]
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}

namespace Brarovo.CashServer.LinqToDB
{
    /// <summary>A connection taken from a pool; disposing it gives it back.</summary>
    public interface IPooledDbConnection<out TConnection, out TTransaction, out TCommand> : IDisposable
        where TConnection : DbConnection
        where TTransaction : DbTransaction
        where TCommand : DbCommand
    {
        TConnection Connection { get; }
    }

    public static class DataConnectionExtensions
    {
        /// <summary>CopyData&lt;T&gt;, to be made generic per table type.</summary>
        public static readonly MethodInfo copyDataMethod = typeof(DataConnectionExtensions).GetMethod(nameof(CopyData));

        /// <summary>Copies every row of table T from one connection into another.</summary>
        public static BulkCopyRowsCopied CopyData<T>(DataConnection source, DataConnection target)
            where T : class
        {
            return target.BulkCopy(source.GetTable<T>());
        }
    }
}
