/*
 * Maps the Version table with LinqToDB; the Version property is stored in a column named
 * VersionDb.
 */
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
    [Table(Name = "Version")]
    public class VersionDb
    {
        [Column(Name = "Id")]
        [PrimaryKey, Identity]
        public int Id { get; set; }

        [Column(Name = "VersionDb")]
        public string Version { get; set; }
    }
}
