namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    /// <summary>
    /// Базы кассы: создаёт контекст только после того, как база кассы создана.
    /// </summary>
    internal interface IWebKassaDbContextFactory
    {
        DbContext Create(string cashBoxNo);

        void EnsureDatabaseCreated(string cashBoxNo);
    }
}
