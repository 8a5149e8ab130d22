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
        // Where extension files live: SAVEDATA/<character UID>/<extension type>.xml beside the plug-ins.
        public static string SaveFolder { get; set; } = Path.Combine(Paths.GameRootPath, "SideLoader", "_SAVEDATA");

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
                var extension = (PlayerSaveExtension)Activator.CreateInstance(type);
                extension.Save(character, isWorldHost);
                string path = GetSaveFilePath(type, character.UID.ToString());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = File.Create(path)) new XmlSerializer(type).Serialize(stream, extension);
            }
        }

        private static Type[] SafeTypes(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }
    }
}
