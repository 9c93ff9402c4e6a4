namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Вид отчёта: X без гашения, Z с гашением.
    /// </summary>
    internal enum ReportKind
    {
        X,
        Z
    }
}
