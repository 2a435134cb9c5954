/*
 * The installer that Updater writes into BepInEx's patcher folder, embedded in CasPrepared as
 * CasPrepared.Updater.dll. BepInEx's preloader calls Initialize at the next start, before any
 * plug-in loads: a package staged in cache/CasPreparedUpdate/CasPrepared is copied over the folder
 * its update.txt names, and the staging is removed. It patches no assembly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Mono.Cecil;

namespace CasPrepared.Updater
{
    public static class Patcher
    {
        public static IEnumerable<string> TargetDLLs { get; } = new string[0];

        public static void Patch(AssemblyDefinition assembly) { }

        public static void Initialize()
        {
            var log = new ManualLogSource("CasPrepared.Updater");
            string staging = Path.Combine(BepInEx.Paths.CachePath, "CasPreparedUpdate", "CasPrepared");
            string info = Path.Combine(staging, "update.txt");
            if (!File.Exists(info)) return;
            var lines = File.ReadAllLines(info).Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            string files = Path.Combine(staging, "files");
            if (!lines.TryGetValue("target", out string target) || !Directory.Exists(files))
            {
                log.LogError("The staged update in " + staging + " names no plug-in folder; nothing was installed.");
                return;
            }
            foreach (string file in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(target, Path.GetRelativePath(files, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to, true);
            }
            Directory.Delete(staging, true);
            log.LogInfo("Installed CasPrepared " + lines.GetValueOrDefault("version", "?") + " into " + target + ".");
        }
    }
}
