/*
 * Copies a SQLite file, along with any "-wal" and "-shm" files beside it, into a new uniquely
 * named temp directory, so the copy can be read without holding the source open. Dispose deletes
 * that whole directory. If any copy fails during Create, the partial snapshot is disposed before
 * the exception is rethrown.
 */
using System;
using System.IO;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    internal sealed class SqliteFileSnapshot : IDisposable
    {
        private readonly string _directory;

        private SqliteFileSnapshot(string directory, string path)
        {
            _directory = directory;
            Path = path;
        }

        public string Path { get; }

        public static SqliteFileSnapshot Create(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));

            // The GUID gives each snapshot its own directory, so the CreateNew opens in CopyShared
            // do not collide with earlier snapshots.
            var directory = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "wk-db-snapshot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var snapshot = new SqliteFileSnapshot(directory, System.IO.Path.Combine(directory, System.IO.Path.GetFileName(sourcePath)));

            try
            {
                CopyShared(sourcePath, snapshot.Path);
                // The sidecar files are copied only when they exist, because a database that is
                // not in WAL mode has none.
                if (File.Exists(sourcePath + "-wal"))
                    CopyShared(sourcePath + "-wal", snapshot.Path + "-wal");
                if (File.Exists(sourcePath + "-shm"))
                    CopyShared(sourcePath + "-shm", snapshot.Path + "-shm");

                return snapshot;
            }
            catch
            {
                snapshot.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Cleanup failures are swallowed, so Dispose does not throw, but the temp directory
            // may be left behind.
            try
            {
                if (Directory.Exists(_directory))
                    Directory.Delete(_directory, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static void CopyShared(string sourcePath, string destinationPath)
        {
            // Read, Write and Delete sharing lets the copy open the file even if another process
            // already holds it open for writing.
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(destination);
            }
        }
    }
}
