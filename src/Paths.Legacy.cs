/*
 * Derives every file and folder path the mod uses from Unity's persistent data path or a
 * configured slot root. Each slot is a folder under SlotRoot holding save.sv, an mp folder,
 * meta.json and a backup folder. SafeName turns user input into a folder name for it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
namespace SaveManager
{
    internal static class Paths
    {
        public static string DataPath { get { return Application.persistentDataPath; } }
        public static string VanillaSave { get { return Path.Combine(DataPath, "save.sv"); } }
        public static string MpSaveDir { get { return Path.Combine(DataPath, "mp_save"); } }
        /// <summary>
        /// A non-blank configured root is trimmed and made absolute; if GetFullPath throws, the
        /// SaveSlots folder under the data path is used instead.
        /// </summary>
        public static string SlotRoot { get { string d = Plugin.CfgRootDir != null ? Plugin.CfgRootDir.Value : string.Empty; if (!string.IsNullOrWhiteSpace(d)) { try { return Path.GetFullPath(d.Trim()); } catch {} } return Path.Combine(DataPath, "SaveSlots"); } }
        public static bool MpPresent { get { return Directory.Exists(MpSaveDir); } }
        public static void EnsureRoot() { Directory.CreateDirectory(SlotRoot); }
        public static string SlotDir(string slotName) { return Path.Combine(SlotRoot, slotName); }
        public static string SlotSave(string slotName) { return Path.Combine(SlotDir(slotName), "save.sv"); }
        public static string SlotMp(string slotName) { return Path.Combine(SlotDir(slotName), "mp"); }
        public static string SlotMeta(string slotName) { return Path.Combine(SlotDir(slotName), "meta.json"); }
        public static string SlotBackup(string slotName) { return Path.Combine(SlotDir(slotName), "backup"); }
        public static string SafeName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (char c in raw.Trim())
            {
                // Invalid file-name characters and both slash kinds become underscores, so "a/b"
                // gives "a_b".
                if (Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == '\\' || c == '/') sb.Append('_');
                else sb.Append(c);
            }
            // Dots and spaces are stripped from both ends after substitution and the name is cut
            // to 80 characters; an empty result returns null, the same as blank input.
            string s = sb.ToString().Trim('.', ' ');
            if (s.Length > 80) s = s.Substring(0, 80);
            return s.Length == 0 ? null : s;
        }
    }
}
