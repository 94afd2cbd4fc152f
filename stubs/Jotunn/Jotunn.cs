// Plain stand-in for Jotunn's main class, logger and network compatibility attribute, written from Hearthfolk's calls.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    /// <summary>Writes to the console, as Jotunn's logger writes to BepInEx's.</summary>
    public static class Logger
    {
        public static event Action<string, object> Logged;
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);
        private static void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:Hearthfolk] {data}");
            Logged?.Invoke(level, data);
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>
    /// Here the attribute only holds its two values; Jotunn reads it to check that client and
    /// server run matching mods when they connect.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
