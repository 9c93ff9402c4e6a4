/*
 * Locates the current cash box's SQLite file and finds that cash box's database files left in
 * sibling plugin directories. Both entry points reject a blank directory or cash box number:
 * Resolve throws, and the enumeration returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    internal static class SqliteDatabasePathResolver
    {
        private static readonly Regex PluginDirectory = new Regex(
            @"^Brarovo\.Front\.Api\.WebKassaKzPlugin(\.V\d+(Preview\d+)?)?\.(?<version>\d+\.\d+\.\d+(\.\d+)?)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        internal static string Resolve(string storageDirectory, string cashBoxNo)
        {
            if (string.IsNullOrWhiteSpace(storageDirectory))
                throw new ArgumentException("Не задан каталог данных плагина.", nameof(storageDirectory));

            if (string.IsNullOrWhiteSpace(cashBoxNo))
                throw new ArgumentException("Не задан номер кассы.", nameof(cashBoxNo));

            // For cash box "5", this gives "5_001.db" inside the storage directory.
            return Path.Combine(storageDirectory, cashBoxNo + "_001.db");
        }

        internal static IReadOnlyList<SourceDatabase> EnumerateSourceDatabases(string storageDirectory, string cashBoxNo)
        {
            if (string.IsNullOrWhiteSpace(storageDirectory) || string.IsNullOrWhiteSpace(cashBoxNo))
                return Array.Empty<SourceDatabase>();

            var currentDirectory = new DirectoryInfo(storageDirectory);
            // The parent directory is treated as the folder that holds one subdirectory per plugin
            // installation.
            var pluginsRoot = currentDirectory.Parent;
            if (pluginsRoot == null || !pluginsRoot.Exists)
                return Array.Empty<SourceDatabase>();

            var currentDirectoryPath = NormalizeDirectory(currentDirectory.FullName);
            // The wildcard below only pre-filters. This pattern requires the exact cash box
            // prefix, an underscore, and a middle part with no dot or path separator, so
            // "5_001.db" passes and "5_a.b.db" is rejected.
            var databaseName = new Regex(
                "^" + Regex.Escape(cashBoxNo) + "_[^.\\\\/]+\\.db$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            var result = new List<SourceDatabase>();
            foreach (var pluginDirectory in pluginsRoot.GetDirectories())
            {
                if (!TryParsePluginVersion(pluginDirectory.Name, out var pluginVersion))
                    continue;

                // The current installation's own directory is skipped, so only other
                // installations' files are returned. NormalizeDirectory makes "X\" and "X" compare
                // equal.
                if (string.Equals(NormalizeDirectory(pluginDirectory.FullName), currentDirectoryPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var file in pluginDirectory.GetFiles(cashBoxNo + "_*.db"))
                {
                    if (databaseName.IsMatch(file.Name))
                        result.Add(new SourceDatabase(file.FullName, pluginVersion));
                }
            }

            // Oldest plugin version comes first, and the path breaks ties, so the order is stable.
            return result
                .OrderBy(x => x.PluginVersion)
                .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        internal static bool TryParsePluginVersion(string directoryName, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(directoryName))
                return false;

            var match = PluginDirectory.Match(directoryName);
            // Both the pattern and Version.TryParse must succeed. On failure, version stays null
            // or is left as TryParse sets it.
            return match.Success && Version.TryParse(match.Groups["version"].Value, out version);
        }

        private static string NormalizeDirectory(string path)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
