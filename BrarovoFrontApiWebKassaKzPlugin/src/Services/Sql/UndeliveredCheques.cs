namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    /// <summary>
    /// Недоставленные чеки заказа: ожидающие в очереди и потерянные (просроченные или в очереди
    /// мёртвых писем).
    /// </summary>
    internal sealed class UndeliveredCheques
    {
        public UndeliveredCheques(string[] pending, string[] lost)
        {
            Pending = pending;
            Lost = lost;
        }

        public string[] Pending { get; }

        public string[] Lost { get; }

        public bool Any => Pending.Length > 0 || Lost.Length > 0;

        public override string ToString() => $"Pending=[{string.Join(",", Pending)}] Lost=[{string.Join(",", Lost)}]";
    }
}
