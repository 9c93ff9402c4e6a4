/*
 * Maps rows of the Shifts table via LinqToDB, recording when each shift opened and closed and
 * which cashier did each.
 */
using System;
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
	[Table(Name = "Shifts")]
	class Shift
	{
		[Column(Name = "Id")]
		[PrimaryKey, Identity]
		public int Id { get; set; }

		[Column(Name = "Opened")] 
		public DateTime? Opened { get; set; }

		/// <summary>
		/// Nullable, so this stays null until a close time is stored.
		/// </summary>
		[Column(Name = "Closed")] 
		public DateTime? Closed { get; set; }

		[Column(Name = "OpenedCashier")] 
		public string OpenedCashier { get; set; }

		[Column(Name = "ClosedCashier")] 
		public string ClosedCashier { get; set; }
	}
}
