/*
 * Holds the plugin's request database in a subfolder named after the database, under the plugin
 * storage directory, and creates data contexts over it. Every context it returns shares this
 * storage's Sync lock and DbLog writer, whether the context opens a fresh connection or wraps one
 * it was given.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
	using System;
	using System.Data.Common;

	using Brarovo.CashServer.Data;
    using Brarovo.CashServer.PaymentSystem.jalneLio;
	using Brarovo.Framework.Common;

	/// <summary>Хранилище запросов для системы платиус</summary>
    public sealed class JalneLioOperationsStorage : BaseDataStorage<JalneLioOperationDataContext>
	{
		/// <summary>Имя БД</summary>
		protected override string DbName { get { return "jalneLioRequest"; } }
		/// <summary>Имя папки с данными</summary>
		protected override string SubFolderName { get { return DbName; } }

		/// <summary>Конструктор</summary>
		public JalneLioOperationsStorage() : base(JalneLioCommon.GetPluginStorageDirectory())
		{
			Log.DebugFormat("Create {0}", GetType().FullName);
			// The environment is prepared with false here, whereas BackupExistingAndCreateEmpty
			// passes true to the base recreate routine.
			PrepareEnvironment(false);
		}

		/// <summary>Создать резервную копию, если уже существует БД</summary>
		/// <exception cref="BrarovoException">При ошибке создания БД</exception>
		public void BackupExistingAndCreateEmpty()
		{
			RecreateDatabaseAndTryRestoreDatabaseData(true);
		}

		/// <summary>Создать контекст запросов</summary>
		/// <returns>Контекст запросов</returns>
		public JalneLioOperationDataContext GetDataContext(AccessMode mode)
		{
			// Each call builds a new context on a new connection from GetConnection, so contexts
			// share only the lock and the log, not a connection.
			return new JalneLioOperationDataContext(GetConnection(), Sync, mode, DbLog);
		}

		protected override JalneLioOperationDataContext GetDataContext(DbConnection connection, AccessMode mode)
		{
			// A null connection is rejected before any context is built around it.
			if (ReferenceEquals(connection, null)) throw new ArgumentNullException("connection");
			return new JalneLioOperationDataContext(connection, Sync, mode, DbLog);
		}
	}
}
