/*
 * Immutable pairing of a database file path with the plugin version parsed from the directory that
 * holds it.
 */
using System;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    internal sealed class SourceDatabase
    {
        public SourceDatabase(string path, Version pluginVersion)
        {
            Path = path;
            PluginVersion = pluginVersion;
        }

        public string Path { get; }

        public Version PluginVersion { get; }
    }
}
