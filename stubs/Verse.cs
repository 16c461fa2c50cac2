/*
 * Stand-in for the game (RimWorld's Verse and RimWorld namespaces): only the members the add-on
 * calls, plus ModLister.MarkActive, by which the host marks a mod folder active. The host
 * (example/, tests/) sets the game's state through the setters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public class ModContentPack { }

    public abstract class Mod
    {
        public Mod(ModContentPack content) { }
    }

    public class ModMetaData
    {
        public DirectoryInfo RootDir { get; }
        public string PackageId { get; }

        public ModMetaData(string rootDir)
        {
            RootDir = new DirectoryInfo(rootDir);
            PackageId = XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root.Element("packageId")?.Value;
        }
    }

    public static class ModLister
    {
        private static readonly List<ModMetaData> Active = new List<ModMetaData>();

        /// <summary>
        /// Marks the mod in rootDir active; a folder without About/About.xml is not a mod.
        /// </summary>
        public static void MarkActive(string rootDir)
        {
            if (File.Exists(Path.Combine(rootDir, "About", "About.xml"))) Active.Add(new ModMetaData(rootDir));
        }

        public static ModMetaData GetActiveModWithIdentifier(string identifier)
        {
            return Active.FirstOrDefault(m => string.Equals(m.PackageId, identifier, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.Error.WriteLine("Error: " + text);
    }

    public static class Prefs
    {
        public static bool DevMode { get; set; }
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState { get; set; }
    }

    public enum TimeSpeed { Paused, Normal, Fast, Superfast }

    public class TickManager
    {
        public int TicksGame { get; set; }
        public TimeSpeed CurTimeSpeed { get; set; }
    }

    public class MapPawns
    {
        public int AllPawnsCount { get; set; }
    }

    public class Map
    {
        public MapPawns mapPawns = new MapPawns();
    }

    public static class Find
    {
        public static TickManager TickManager { get; set; }
        public static Map CurrentMap { get; set; }
    }
}

// The add-on names these namespaces in its using directives; one empty type makes each exist.
namespace Verse.AI { public static class NamespaceMarker { } }
namespace Verse.Sound { public static class NamespaceMarker { } }
namespace RimWorld { public static class NamespaceMarker { } }
