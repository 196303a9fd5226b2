/*
 * Stores and reads the plugin's payment requests, their responses and saved POS events through
 * LinqToDB tables on a versioned database context. Each public method that takes IJalneLioRequest
 * checks for null, downcasts to JalneLioRequest and passes the request to a private overload; any
 * other implementation throws. Pending requests are loaded without their Xml body, and
 * MaterializeRequest later fills it from the stored row. CopyDataFromSqlCeToSQLite checks the
 * schema version of an existing SqlCe database and then moves its data into this context inside
 * one transaction.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;
	using System.IO;
	using System.Linq;
	using System.Threading;

	using global::LinqToDB;
	using global::LinqToDB.Data;
	using global::LinqToDB.DataProvider.SqlCe;

	using log4net;

	using Brarovo.CashServer.Data;
	using Brarovo.CashServer.LinqToDB;
	using Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring;
	using Brarovo.Framework.Common;
	using Brarovo.Framework.Data;

	using IDbConnection = System.Data.Common.DbConnection;
	using IDbTransaction = System.Data.Common.DbTransaction;
	using IDbCommand = System.Data.Common.DbCommand;

	/// <summary>Представляет собой контекст данных для работы с хранилищем операций и ответов платежной системы платиус</summary>
	public sealed class JalneLioOperationDataContext : VersionedDbDataContext, IJalneLioOperationDataContext
	{
		/// <summary>
		/// This logger is separate from the Logger used in CopyDataFromSqlCeToSQLite; it reports
		/// missing requests and how many pending requests were loaded.
		/// </summary>
		private readonly ILog Log = LogManager.GetLogger(typeof(JalneLioOperationDataContext));

	    /// <summary>Конструктор</summary>
	    /// <param name="connection">Соединение с БД</param>
	    /// <param name="syncObject">Объект синхронизации</param>
	    /// <param name="mode">Режим доступа к БД</param>
	    /// <param name="logStream">Поток для лога</param>
	    public JalneLioOperationDataContext(IDbConnection connection, ReaderWriterLockSlim syncObject, AccessMode mode, TextWriter logStream) 
            : base(connection, syncObject, mode, logStream)
		{}

	    /// <summary>Конструктор</summary>
	    /// <param name="pooledDbConnection">Пулированное соединение с БД</param>
	    /// <param name="syncObject">Объект синхронизации</param>
	    /// <param name="mode">Режим доступа к БД</param>
	    /// <param name="logStream">Поток для лога</param>
	    public JalneLioOperationDataContext(IPooledDbConnection<IDbConnection, IDbTransaction, IDbCommand> pooledDbConnection, ReaderWriterLockSlim syncObject, 
	        AccessMode mode, TextWriter logStream) 
            : base(pooledDbConnection, syncObject, mode, logStream)
	    {}

        /// <summary>Платиус запросы</summary>
		public ITable<JalneLioRequest> PlatiusRequests
		{
			// Each access asks the context for the mapped table and caches nothing, so queries
			// built on it run only when they are enumerated.
			get { return this.GetTable<JalneLioRequest>(); }
		}

		/// <summary>Платиус ответы</summary>
		public ITable<JalneLioResponse> Responses
		{
			get { return this.GetTable<JalneLioResponse>(); }
		}

        /// <summary>Таблица, в которую сохраняются операции с чеком или открытием | закрытием транзакции </summary>
        public ITable<StoredPosEvent> PosEvents
		{
			get { return this.GetTable<StoredPosEvent>(); }
		}

		/// <summary>Создает резервную копию данных из БД SqlCe и помещает ее в новую БД SQLite</summary>
		/// <param name="connectionStringSqlCe">Строка подключения к БД SqlCe</param>
		protected override void CopyDataFromSqlCeToSQLite(string connectionStringSqlCe)
		{
			// The path comes from the Data Source part of the SqlCe connection string, so the
			// existence check and the log messages refer to that file.
			string databaseFile = new SqlCeConnectionStringBuilder(connectionStringSqlCe).DataSource;

			Logger.InfoFormat("SqlCe database '{0}' exists. Copying data to SQLite database '{1}'.", databaseFile, databaseFilePath);

			// If the source file is missing, the method fails before any connection or transaction
			// is opened.
			if (!File.Exists(databaseFile))
			{
				throw new BrarovoException(string.Format("SqlCe database '{0}' doesn't exist!", databaseFile));
			}

			using (var sqlCeConnection = new SqlCeConnection(connectionStringSqlCe))
			{
				using (var sqlCeDataConnection = new DataConnection(SqlCeTools.GetDataProvider(), sqlCeConnection))
				{
					// The transaction belongs to this target context and is committed only at the
					// end, so a throw anywhere below leaves the copied rows uncommitted.
					using (var transaction = BeginTransaction())
					{
						//Check DB version
						DBVersion sqlCeDbVersion = sqlCeDataConnection.GetTable<DBVersion>().Single();
						// Single throws unless the source holds exactly one version row, and any
						// version other than DBVersion.CurrentVersion is refused, so the version
						// row is inserted into the target only when the two match.
						if (sqlCeDbVersion.Id != DBVersion.CurrentVersion)
						{
							throw new BrarovoException(string.Format("DbVersion version '{0}' not equal to internal version '{1}'!", sqlCeDbVersion.Id, DBVersion.CurrentVersion));
				}

						//Copy data
						this.Insert(sqlCeDbVersion);

						// Tables are copied one type at a time in this fixed order: requests, then
						// responses, then POS events.
						List<Type> tableTypesInOrder = new List<Type>();
						tableTypesInOrder.Add(typeof(JalneLioRequest));
						tableTypesInOrder.Add(typeof(JalneLioResponse));
						tableTypesInOrder.Add(typeof(StoredPosEvent));

						long total = 0;
						foreach (Type tableType in tableTypesInOrder)
						{
							// copyDataMethod is a generic method definition; MakeGenericMethod
							// binds it to the current table type, and Invoke runs it statically
							// with the source connection and this context as target, returning the
							// bulk-copy result.
							BulkCopyRowsCopied rowsCopied = (BulkCopyRowsCopied)Brarovo.CashServer.LinqToDB.DataConnectionExtensions.copyDataMethod.MakeGenericMethod(tableType).Invoke(null, new object[] { sqlCeDataConnection, this });
							// One aborted table copy stops the whole migration before the commit.
							if (rowsCopied.Abort)
							{
								throw new BrarovoException(string.Format("Copying data of type '{0}' to SQLite database failed!", tableType));
							}

							// This is a running sum for the final log line; for example, 10
							// requests, 8 responses and 3 events give 21.
							total += rowsCopied.RowsCopied;
						}

						transaction.Commit();
						Logger.InfoFormat("{0} total rows copied from SqlCe database to SQLite database.", total);
					}
				}
			}
		}

		/// <summary>
		/// Only JalneLioRequest instances can be stored. Null raises ArgumentNullException, and any
		/// other IJalneLioRequest implementation raises InvalidOperationException with the
		/// request's text in the message.
		/// </summary>
		public void ScheduleNewRequest(IJalneLioRequest request)
		{
			if (request == null) throw new ArgumentNullException("request");
			var concreteRequest = request as JalneLioRequest;
			if (!ReferenceEquals(concreteRequest, null))
			{
				ScheduleNewRequest(concreteRequest);
				return;
			}
			throw new InvalidOperationException(string.Format("Unexpected request: {0}", request));
		}

		private void ScheduleNewRequest(JalneLioRequest request)
		{
			// This is a plain insert, so a request whose Id is already stored collides with the
			// primary key.
			this.Insert(request);
		}

		public void MaterializeRequest(IJalneLioRequest request)
		{
			if (request == null) throw new ArgumentNullException("request");
			var concreteRequest = request as JalneLioRequest;
			if (!ReferenceEquals(concreteRequest, null))
			{
				MaterializeRequest(concreteRequest);
				return;
			}
			throw new InvalidOperationException(string.Format("Unexpected request: {0}", request));
		}

		private void MaterializeRequest(JalneLioRequest request)
		{
			// First throws when no stored row has this Id. Only Xml is taken from the row, and the
			// other fields of the passed object keep their current values.
			JalneLioRequest r = PlatiusRequests.First(r1 => r1.Id == request.Id);
			request.Xml = r.Xml; // Подгружаем настоящий xml
		}

		public void UpdateRequest(IJalneLioRequest request)
		{
			if (request == null) throw new ArgumentNullException("request");
			var concreteRequest = request as JalneLioRequest;
			if (!ReferenceEquals(concreteRequest, null))
			{
				UpdateRequest(concreteRequest);
				return;
			}
			throw new InvalidOperationException(string.Format("Unexpected request: {0}", request));
		}

		private void UpdateRequest(JalneLioRequest request)
		{
			// FirstOrDefault gives null for an unknown Id, so this path also handles requests that
			// were never scheduled.
			JalneLioRequest requestFromDb = PlatiusRequests.FirstOrDefault(r => r.Id == request.Id);
			if (ReferenceEquals(requestFromDb, null))
			{
				// A missing row is logged as an error and then recovered by inserting the passed
				// request as a new row.
				Log.ErrorFormat("Plazius request [{0}] not found in db.", request);
				this.Insert(request);
				return;
			}
			// Copies the fields onto the row read from the database and writes that row back.
			request.CopyTo(requestFromDb);
			// The row object read from the database now carries the caller's values and is written
			// back by its primary key.
			this.Update(requestFromDb);
		}

		public void AddResponse(JalneLioResponse response)
		{
			// This method takes the concrete type, unlike the request methods, so no downcast
			// dispatch is needed.
			if (ReferenceEquals(response, null)) throw new ArgumentNullException("response");
			this.Insert(response);
		}

		public IEnumerable<IJalneLioRequest> LoadAllNotCompletedRequests()
		{
			return LoadAllNotCompletedPlatiusRequests();
		}

		private IEnumerable<IJalneLioRequest> LoadAllNotCompletedPlatiusRequests()
		{
			// The projection builds a detached copy holding only the listed fields. Xml is not
			// copied, so callers get light objects and must call MaterializeRequest before they
			// use the request body.
			Func<IJalneLioRequest, JalneLioRequest> makeRequest =
				request => new JalneLioRequest
				{
					Id = request.Id,
					Completed = request.Completed,
					OperationType = request.OperationType,
					OrderId = request.OrderId,
					RequestTime = request.RequestTime,
					RequestAdditionalInformation = request.RequestAdditionalInformation,
				};
			// The query keeps only rows with Completed false, oldest RequestTime first. ToArray
			// runs it once, so the logged count matches the returned sequence.
			var notCompleted = PlatiusRequests.Where(request => !request.Completed).OrderBy(request => request.RequestTime).Select(request => makeRequest(request)).ToArray();
			Log.DebugFormat("Saved Plazius requests loaded: {0}", notCompleted.Length);
			return notCompleted;
		}

        /// <summary>Прочитать визиты, которые не были отправлены в ifoodcloud</summary>
        /// <returns></returns>
        public List<StoredPosEvent> LoadNotSendPosEvents()
        {
            // The whole table is read into memory and then sorted there by DateTime, oldest first;
            // an empty table gives an empty list.
            return PosEvents.ToList().OrderBy(e => e.DateTime).ToList();
        }

        /// <summary>Отметить визиты, которые успешно отправились в ifoodcloud</summary>
        /// <param name="posEventsToRemove"></param>
        public void RemovePosEvents(IEnumerable<StoredPosEvent> posEventsToRemove)
        {
            // The Ids of the given events are collected and matching rows are removed with one
            // Delete. An empty sequence deletes nothing, and repeated Ids do no harm.
            PosEvents.Where(evt => posEventsToRemove.Select(e => e.Id).Contains(evt.Id)).Delete();
        }

        /// <summary>Сохранить визит</summary>
        public void AddPosEvent(StoredPosEvent posEvent)
        {
            // The event is inserted as a new row and stays there until RemovePosEvents deletes it
            // by Id.
            this.Insert(posEvent);
        }

		public bool IsNotEmptyAndAllRequestsAreCompleted()
		{
			// An empty table gives false, so the result is true only when at least one request
			// exists and every request has Completed set. Checking this takes two separate
			// queries.
			return PlatiusRequests.Count() != 0 && PlatiusRequests.All(p => p.Completed);
		}
    }
}
