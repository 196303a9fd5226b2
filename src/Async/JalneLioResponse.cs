/*
 * Represents one stored response as a LinqToDB-mapped row whose XML body is kept by the
 * StoredAsXml base and which points to its request through RequestId. Id and Xml are redeclared
 * only to carry column mappings, with SQLite storing Guids as TEXT and SqlCe storing XML as NText.
 * AddResponse in the data context inserts these rows.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
	using System;
	using System.Diagnostics.CodeAnalysis;

	using global::LinqToDB.Mapping;

	using Brarovo.CashServer.LinqToDB;

	/// <summary>Ответ системы платиус</summary>
	[Table(Name = "JalneLioResponse")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public sealed class JalneLioResponse : StoredAsXml
	{
	    /// <summary>
	    /// This is the backing field for RequestId, which is mapped as non-null, so every stored
	    /// response row carries a request Id.
	    /// </summary>
	    private Guid requestId;

	    /// <summary>Уникальный идентификатор</summary>
        [Column(IsPrimaryKey = true), Column(IsPrimaryKey = true, DbType = "TEXT", Configuration = "SQLite")]
        public new Guid Id { get { return base.Id; } set { base.Id = value; } }
    
        /// <summary>Данные в формате Xml</summary>
		[Column(CanBeNull = true, DbType = "ntext"), Column(CanBeNull = true, DbType = "ntext", DataType = global::LinqToDB.DataType.NText, Configuration = "SqlCe")]
	    public new string Xml { get { return xml; } set { xml = value; } }

	    /// <summary>Идентификатор запроса</summary>
		[Column(CanBeNull = false), Column(CanBeNull = false, DbType = "TEXT", Configuration = "SQLite")]
        public Guid RequestId { get { return requestId; } set { requestId = value; } }

        /// <summary>Конструктор</summary>
        public JalneLioResponse()
        {
        }

	    /// <summary>Конструктор</summary>
	    /// <param name="requestId">Идентификторы запроса, на который формируется ответ</param>
	    /// <param name="typedResponse">Ответ</param>
	    public JalneLioResponse(Guid requestId, object typedResponse) : base(typedResponse)
	    {
	        // The typed response goes to the base constructor, and only the link to its request is
	        // set here.
	        RequestId = requestId;
	    }

	    /// <summary>Создает пустой ответ</summary>
	    /// <returns>Пустой ответ</returns>
	    public static JalneLioResponse CreateEmpty()
	    {
	        // No body and no request link are set; RequestId keeps the default value of its type.
	        return new JalneLioResponse();
	    }

        /// <summary>Приводит к строке</summary>
        public override string ToString()
        {
            // The backing field is read directly and gives the same value as RequestId.
            return string.Format("Id: {0} RequestId: {1}", Id, requestId);
        }
    }

}
