using System;
using System.IO;
using Brarovo.Front.Api;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;

namespace BrarovoFrontApi.Tests.Rules
{
    /// <summary>
    /// A fresh plain host and one cash-box database in a temporary folder; Dispose closes it and removes the folder.
    /// </summary>
    internal sealed class ScratchDatabase : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brarovo-rules", Guid.NewGuid().ToString("N"))).FullName;

        public ScratchDatabase()
        {
            PluginContext.Reset();
            Db = DbContext.OpenFile(new PluginLogger(), Path.Combine(_folder, "SN1_001.db"));
        }

        public DbContext Db { get; }

        public void Dispose()
        {
            Db.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
