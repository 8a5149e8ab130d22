// Replacement for SideLoader.SaveData: per-character save extensions written as XML files, one file per extension type.
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BepInEx;

namespace SideLoader.SaveData
{
    public abstract class PlayerSaveExtension
    {
        // Where extension files live: _SAVEDATA/<character UID>/<extension type>.xml in the game's folder (outside the packs folder).
        public static string SaveFolder { get; set; } = Path.Combine(Paths.GameRootPath, "_SAVEDATA");

        public abstract void Save(Character character, bool isWorldHost);
        public abstract void ApplyLoadedSave(Character character, bool isWorldHost);

        public static string GetSaveFilePath<T>(string characterUID) where T : PlayerSaveExtension
        {
            return GetSaveFilePath(typeof(T), characterUID);
        }

        private static string GetSaveFilePath(Type type, string characterUID)
        {
            return Path.Combine(SaveFolder, characterUID ?? "", type.FullName + ".xml");
        }

        // The game saved: every extension type fills a fresh instance from the character and is written to its file.
        public static void SaveAll(Character character, bool isWorldHost)
        {
            if (character == null) return;
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes)
                .Where(t => typeof(PlayerSaveExtension).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                try
                {
                    var extension = (PlayerSaveExtension)Activator.CreateInstance(type);
                    extension.Save(character, isWorldHost);
                    string path = GetSaveFilePath(type, character.UID.ToString());
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Written beside, then moved over the old file, so a reader never sees half a save.
                    string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    using (var stream = File.Create(temp)) new XmlSerializer(type).Serialize(stream, extension);
                    File.Move(temp, path, true);
                }
                catch (Exception e) { SL.LogWarning("SaveData: cannot save " + type.FullName + " for " + character.UID + ": " + (e.InnerException ?? e).Message); }
            }
        }

        // The character's save loaded: each extension type with a file is read and applied; a file that cannot be read or
        // applied is reported and skipped, the others still load.
        public static void LoadAll(Character character, bool isWorldHost)
        {
            if (character == null) return;
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes)
                .Where(t => typeof(PlayerSaveExtension).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                string path = GetSaveFilePath(type, character.UID.ToString());
                if (!File.Exists(path)) continue;
                try
                {
                    PlayerSaveExtension extension;
                    using (var stream = File.OpenRead(path)) extension = (PlayerSaveExtension)new XmlSerializer(type).Deserialize(stream);
                    extension.ApplyLoadedSave(character, isWorldHost);
                }
                catch (Exception e) { SL.LogWarning("SaveData: cannot load " + type.FullName + " for " + character.UID + ": " + (e.InnerException ?? e).Message); }
            }
        }

        private static Type[] SafeTypes(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }
    }
}
