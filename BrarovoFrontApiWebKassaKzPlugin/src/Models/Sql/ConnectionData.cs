using System;
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
    /// <summary>
    /// Таблица ConnectionData.
    /// Хранит информацию о подключении плагина к сервису вебкассы.
    /// </summary>
    [Table(Name = "ConnectionData")]
    internal class ConnectionData
    {
        /// <summary>
        /// Id.
        /// </summary>
        [Column(Name = "Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        /// <summary>
        /// Дата и время потери связи.
        /// </summary>
        [Column(Name = "LostConnectionDateTime")]
        public DateTime? LostConnectionDateTime { get; set; }
        
        /// <summary>
        /// Дата и время восстановления связи.
        /// </summary>
        [Column(Name = "RestoreConnectionDateTime")]
        public DateTime? RestoreConnectionDateTime { get; set; }
    }
}
