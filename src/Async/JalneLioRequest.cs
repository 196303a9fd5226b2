/*
 * Represents one stored payment request as a LinqToDB-mapped row: an XML body held by the
 * StoredAsXml base, plus order Id, operation type, request time, completion flag and optional
 * additional information. Id and Xml are redeclared only to carry column mappings, and each
 * property has per-configuration variants, so SQLite stores Guids as TEXT and SqlCe stores XML as
 * NText. Additional information is kept twice: as a serialized XML string column and as a lazily
 * built object cache, which the serializing constructor fills and CopyTo clears. A cancellation
 * token source that is never mapped lets waiters for a response be released through
 * TryCancelWaiters.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Runtime.Serialization;
	using System.Threading;
	using System.Xml;

	using global::LinqToDB.Mapping;
	using Brarovo.CashServer.LinqToDB;
	using Brarovo.Common;

	/// <summary>Запрос для системы платиус</summary>
	[Table(Name = "JalneLioRequest")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public sealed class JalneLioRequest : StoredAsXml, IJalneLioRequest
	{
		private Guid orderId;
		private string requestAdditionalInformation;
		/// <summary>
		/// This cache of the parsed additional information is not mapped; it is filled on first
		/// read or by the serializing constructor.
		/// </summary>
		private RequestAdditionalInformation rawRequestAdditionalInformation;
		private JalneLioOperationType operationType;
		private DateTime requestTime;
		private bool completed;

		/// <summary>
		/// This field is not persisted. It is set through SetWaitResponseTokenSource and dropped by
		/// ClearData, or when a disposed source is found.
		/// </summary>
		private CancellationTokenSource waitResponseTokenSource;

	    /// <summary>Уникальный идентификатор</summary>
        [Column(IsPrimaryKey = true), Column(IsPrimaryKey = true, DbType = "TEXT", Configuration = "SQLite")]
        public new Guid Id { get { return base.Id; } set { base.Id = value; } }
        
        /// <summary>Данные в формате Xml</summary>
		[Column(CanBeNull = true, DbType = "ntext"), Column(CanBeNull = true, DbType = "ntext", DataType = global::LinqToDB.DataType.NText, Configuration = "SqlCe")]
		public new string Xml { get { return xml; } set { xml = value; } }

	    /// <summary>Идентификатор заказа</summary>
		[Column(CanBeNull = true), Column(CanBeNull = true, DbType = "TEXT", Configuration = "SQLite")]
		public Guid OrderId { get { return orderId; } internal set { orderId = value; } }

        /// <summary>Дополнительная информация запроса в формате Xml</summary>
		[Column(CanBeNull = true, DbType = "ntext"), Column(CanBeNull = true, DbType = "ntext", DataType = global::LinqToDB.DataType.NText, Configuration = "SqlCe")]
		public string RequestAdditionalInformation { get { return requestAdditionalInformation; } internal set { requestAdditionalInformation = value; } }

		/// <summary>Возвращает объект с дополнительной информацией, если он есть</summary>
		/// <returns>Объект с дополнительной информацией</returns>
		public RequestAdditionalInformation GetRequestAdditionalInformation()
		{
			// The string is parsed only when nothing is cached and it is non-empty. A null or
			// empty column therefore gives null, and after the first parse the same object is
			// returned without reading the string again.
			if (ReferenceEquals(rawRequestAdditionalInformation, null) && !String.IsNullOrEmpty(RequestAdditionalInformation))
			{
				// The XML is read back as the declared RequestAdditionalInformation type.
				var ser = new DataContractSerializer(typeof(RequestAdditionalInformation));
				using (var sr = new StringReader(requestAdditionalInformation))
				using (var reader = new XmlTextReader(sr))
				{
					rawRequestAdditionalInformation = (RequestAdditionalInformation)ser.ReadObject(reader);
				}
			}

			return rawRequestAdditionalInformation;
		}

		/// <summary>Тип запроса</summary>
		[Column(CanBeNull = false)]
        public JalneLioOperationType OperationType { get { return operationType; } internal set { operationType = value; } }
    
        /// <summary>Время запроса</summary>
		[Column(CanBeNull = false)]
        public DateTime RequestTime { get { return requestTime; } set { requestTime = value; } }
    
        /// <summary>Выполнен ли запрос</summary>
		[Column(CanBeNull = false)]
		public bool Completed { get { return completed; } set { completed = value; } }

		/// <summary>Устанавливает токен для отмены ожидания выполнения операции</summary>
		/// <param name="cancellationTokenSource">Токен отмены</param>
		public void SetWaitResponseTokenSource(CancellationTokenSource cancellationTokenSource)
		{
			// Null is rejected here; the field becomes null only through ClearData or
			// TryCancelWaiters.
			if (ReferenceEquals(cancellationTokenSource, null)) throw new ArgumentNullException("cancellationTokenSource");
			waitResponseTokenSource = cancellationTokenSource;
		}

        /// <summary>Является ли запросом ожидания</summary>
		public bool IsWaitTask
		{
			// A request counts as a wait task only when its type is Empty, as CreateEmpty sets it.
			get { return OperationType == JalneLioOperationType.Empty; }
		}

        /// <summary>Очищает оперативные данные</summary>
		public override void ClearData()
		{
			base.ClearData();
			// The token source is also forgotten, so a cleared request no longer cancels an
			// earlier waiter.
			waitResponseTokenSource = null;
		}

        /// <summary>Пытается отменить ожидание выполнения операции</summary>
		public void TryCancelWaiters()
		{
			try
			{
				// The field is read once into a local, so the null check and Cancel act on the
				// same reference.
				var ts = waitResponseTokenSource;
				if (!ReferenceEquals(ts, null))
				{
					ts.Cancel();
				}
			}
			catch (ObjectDisposedException)
			{
				// Cancel throws on a source its owner has already disposed; the stale reference is
				// dropped and the exception is swallowed.
				waitResponseTokenSource = null;
			}
		}

        /// <summary>Создает пустую операцию</summary>
        public static JalneLioRequest CreateEmpty()
		{
			// Each empty request gets a fresh random OrderId and, through the parameterless
			// constructor, the current local time.
			return new JalneLioRequest { OperationType = JalneLioOperationType.Empty, OrderId = Guid.NewGuid() };
		}

        /// <summary>Конструктор</summary>
        public JalneLioRequest()
        {
            // This is local time at creation, and pending requests are loaded ordered by this
            // value.
            RequestTime = DateTime.Now;
        }

	    /// <summary>Конструктор</summary>
	    /// <param name="orderId">Идентификатор заказа</param>
	    /// <param name="operationType">Тип операции</param>
	    /// <param name="typedRequest">Запрос</param>
	    public JalneLioRequest(Guid orderId, JalneLioOperationType operationType, object typedRequest) : base(typedRequest)
        {
            OrderId = orderId;
            OperationType = operationType;
            // The time is set here as well, because this constructor chains to the base
            // constructor rather than to the parameterless one.
            RequestTime = DateTime.Now;
        }

	    /// <summary>Конструктор</summary>
	    /// <param name="orderId">Идентификатор заказа</param>
	    /// <param name="operationType">Тип операции</param>
	    /// <param name="typedRequest">Запрос</param>
	    /// <param name="requestAdditionalInformation">Дополнительная информация запроса</param>
	    public JalneLioRequest(Guid orderId, JalneLioOperationType operationType, object typedRequest, RequestAdditionalInformation requestAdditionalInformation) : this(orderId, operationType, typedRequest)
		{
			// The object is cached before serializing, so GetRequestAdditionalInformation returns
			// this instance without parsing. With null, nothing is written and
			// RequestAdditionalInformation stays null.
			rawRequestAdditionalInformation = requestAdditionalInformation;
			if (!ReferenceEquals(requestAdditionalInformation, null))
			{
				// The serializer is built for the runtime type of the passed object.
				DataContractSerializer ser = new DataContractSerializer(requestAdditionalInformation.GetType());
				using (var sw = new StringWriter())
				using (var writer = new XmlTextWriter(sw))
				{
					ser.WriteObject(writer, requestAdditionalInformation);
					RequestAdditionalInformation = sw.ToString();
				}
			}
		}

        /// <summary>Приводит к строке</summary>
        public override string ToString()
        {
            return string.Format("Id: {0} Type: {1} RequestTime: {2} OrderId: {3}", Id, OperationType, RequestTime, OrderId);
        }
        
        /// <summary>Клонирует</summary>
        public override void CopyTo(StoredAsXml another)
        {
            // The base part is copied before the type check below.
            base.CopyTo(another);
            
            var externalOperation = another as JalneLioRequest;
            if (ReferenceEquals(externalOperation, null))
            {
                throw new InvalidCastException(string.Format("Can not copy {0} to {1}", another.GetType(), GetType()));
            }
            
            // Only field values travel to the target; the token source is not copied, so each
            // waiter stays tied to its own object.
            externalOperation.OrderId = OrderId;
            externalOperation.OperationType = OperationType;
            externalOperation.RequestTime = requestTime;
            externalOperation.Completed = completed;
            externalOperation.requestAdditionalInformation = requestAdditionalInformation;
            // The target's cached object is reset, so its next GetRequestAdditionalInformation
            // parses the copied string instead of returning an object built from old data.
            externalOperation.rawRequestAdditionalInformation = null;
        }
   }
}
