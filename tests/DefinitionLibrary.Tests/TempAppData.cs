using System;
using System.IO;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// Points the user's application-data folder (XDG_CONFIG_HOME under Mono) at a new temporary
    /// folder, so tests that save settings do not touch the user's own, and removes it afterwards.
    /// </summary>
    sealed class TempAppData : IDisposable
    {
        readonly string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TempAppData()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}
