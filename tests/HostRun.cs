using System;
using System.IO;
using Torrinor.Core;
using Torrinor.Example;

namespace Torrinor.Tests
{
    /// <summary>
    /// One run of the example host, as its README starts it: a scratch profile with the given settings
    /// files, the diagnostic folder under a scratch XDG_DATA_HOME, and a command script; what it printed is
    /// kept.
    /// </summary>
    internal sealed class HostRun
    {
        internal string Output;
        internal string Profile;
        internal string SessionDirectory;

        internal static HostRun Start(string script, string coreConfig = null, string integrationConfig = null,
            bool withSuperViking = true, string profile = null)
        {
            profile = profile ?? NewFolder();
            string configFolder = Path.Combine(profile, "BepInEx", "config");
            Directory.CreateDirectory(configFolder);
            if (coreConfig != null) File.WriteAllText(Path.Combine(configFolder, "foundation.torrinor.heimordination.cfg"), coreConfig);
            if (integrationConfig != null) File.WriteAllText(Path.Combine(configFolder, "foundation.torrinor.heimordination.superviking.cfg"), integrationConfig);
            UseDataFolder(profile);
            StringWriter output = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (Host host = new Host(profile, withSuperViking)) host.Run(new StringReader(script));
            }
            finally
            {
                Console.SetOut(previous);
            }
            return new HostRun { Output = output.ToString(), Profile = profile, SessionDirectory = DiagnosticStorage.SessionDirectory };
        }

        /// <summary>The per-user data folder goes under the profile; it counts only when it exists.</summary>
        internal static void UseDataFolder(string profile)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(profile, "data")).FullName);
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "torrinor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal string Report(string name)
        {
            string path = Path.Combine(SessionDirectory, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
