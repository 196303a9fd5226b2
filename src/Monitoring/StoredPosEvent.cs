namespace Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring
{
    using System;
    using global::LinqToDB.Mapping;

    /// <summary>
    /// Класс, отражающий структуру сохраняемой информации о позиционных событиях в модуле.
    /// </summary>
    /// <remarks>
    /// Внимание: при добавлении/изменении/удалении полей следует не забыть обновить конвертер события 
    /// <see cref="PosEventConverter"/>
    /// !!! Имена свойств должны совпадать с именами полей в базе данных,
    /// так как это косвенно учитывается в построенном на их основе запросе на добавление события. !!!
    /// <b> Этот класс является источником для DTO-класса </b>
    /// Для создания событий позиционного устройства использовать класс <see cref="PosEventConverter"/>
    /// Модель:
    /// ID
    /// ID уникальный в рамках одного PosEvent
    /// 
    /// PosEvent
    /// 1. На всякое действие, которое меняет состояние СПС, сохраняем одно событие.
    /// Метод вызвали - таймаут/исключение - сохранили событие.
    /// Получили - разобрались успешно - сохранили членов; не разобрались - обработали ошибку.
    /// 
    /// 2. На один запрос может быть из хранения много однотипных PosEvent-ов. т.е. потенциально можем получить события по организационной единице, которые прошли по разным СПС. (Например Refund - много итералов, терминал отвалился - перешли на рамку)
    /// </remarks>
    [Table("StoredPosEvent")]
    public sealed class StoredPosEvent
    {
        /// <summary>
        /// Гуид события.
        /// </summary>
        [Column(IsPrimaryKey = true, DbType = "TEXT", Configuration = "SQLite")]
        [Column(IsPrimaryKey = true)]
        public Guid Id { get; set; }

        /// <summary>
        /// Holds the enum name, with "Err" appended for error events.
        /// </summary>
        [Column(CanBeNull = false, DbType = "nvarchar(4000)")]
        public string EventType { get; set; }

        [Column(CanBeNull = true, DbType = "nvarchar(4000)")]
        public string EventScope { get; set; }

        /// <summary>
        /// Дата и время начала операции
        /// </summary>
        [Column(CanBeNull = false)]
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Продолжительность операции в ms.
        /// </summary>
        [Column(CanBeNull = true)]
        public long? Duration { get; set; }

        /// <summary>
        /// Cashbox
        /// Тип компонентов, посылающих данные.
        /// </summary>
        [Column(CanBeNull = true, DbType = "nvarchar(4000)")]
        public string EventSource { get; set; }

        /// <summary>
        /// Property names must match the column names, because the insert query is built from them.
        /// </summary>
        [Column(CanBeNull = false, DbType = "nvarchar(4000)")]
        public string SourceMethodName { get; set; } // имя метода-источника события

        [Column(CanBeNull = false, DbType = "nvarchar(4000)")]
        public string OsType { get; set; } // Тип ОС

        [Column(CanBeNull = false, DbType = "nvarchar(4000)")]
        public string OsVersion { get; set; } // Версия ОС

        [Column(CanBeNull = false, DbType = "nvarchar(4000)")]
        public string CashVersion { get; set; } // версия Cashbox

        [Column(CanBeNull = true, DbType = "nvarchar(4000)")]
        public string OrderId { get; set; } // Guid заказа (если есть)

        [Column(CanBeNull = true, DbType = "nvarchar(4000)")]
        public string ExternalId { get; set; } // ID в braratroCard (бывший RMS Folder)

        /// <summary>
        /// Marked nullable in the mapping but declared as int, so success events store 0.
        /// </summary>
        [Column(CanBeNull = true)]
        public int ErrorCode { get; set; } // код ошибки

        [Column(CanBeNull = true, DbType = "nvarchar(4000)")]
        public string StackInfo { get; set; } // возникшее исключение

        [Column(CanBeNull = true, DbType = "nvarchar(4000)")]
        public string Message { get; set; } // Сообщение об ошибки
    }
}
