// Replacement for SideLoader's plug-in: loads the packs' XML templates once, then raises OnPacksLoaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Logging;
using SideLoader.Model;

namespace SideLoader
{
    [BepInPlugin(GUID, "SideLoader", "3.8.4")]
    public class SL : BaseUnityPlugin
    {
        public const string GUID = "com.sinai.SideLoader";
        public static SL Instance { get; private set; }
        public static bool PacksLoaded { get; private set; }
        public static event Action OnPacksLoaded;

        // Every template applied so far (packs' and plug-ins').
        public static readonly List<ContentTemplate> Templates = new List<ContentTemplate>();

        // Packs are folders under this one (default: SideLoader/ beside the plug-ins), each holding XML templates.
        public static string PacksFolder { get; set; } = Path.Combine(Paths.PluginPath, "SideLoader");

        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("SideLoader");

        private void Awake() { Instance = this; }

        internal static void LogWarning(string message) { log.LogWarning(message); }

        // Called by the host once the game has started: packs load, then the event fires once.
        public static void LoadPacks()
        {
            if (PacksLoaded) return;
            int count = 0;
            if (Directory.Exists(PacksFolder))
                foreach (string pack in Directory.GetDirectories(PacksFolder).OrderBy(p => p, StringComparer.Ordinal))
                    count += LoadPack(pack);
            PacksLoaded = true;
            log.LogMessage("Packs loaded" + (count > 0 ? " (" + count + " templates)" : ""));
            OnPacksLoaded?.Invoke();
        }

        // The template types a pack file may hold, by root element; statuses and imbues first, as items point at them.
        private static readonly Type[] PackTypes =
        {
            typeof(SL_StatusEffect), typeof(SL_ImbueEffect), typeof(SL_Item), typeof(SL_Skill), typeof(SL_AttackSkill), typeof(SL_Character)
        };

        private static int LoadPack(string folder)
        {
            var loaded = new List<ContentTemplate>();
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    ContentTemplate template = ReadTemplate(file);
                    if (template == null) log.LogWarning("Pack " + Path.GetFileName(folder) + ": " + Path.GetFileName(file) + " is no known template");
                    else loaded.Add(template);
                }
                catch (Exception e) { log.LogError("Pack " + Path.GetFileName(folder) + ": cannot read " + Path.GetFileName(file) + ": " + e.Message); }
            }
            int applied = 0;
            foreach (ContentTemplate template in loaded.OrderBy(t => Array.IndexOf(PackTypes, t.GetType())))
            {
                try { template.ApplyTemplate(); applied++; }
                catch (Exception e) { log.LogError("Pack " + Path.GetFileName(folder) + ": " + template.GetType().Name + " failed: " + e.Message); }
            }
            return applied;
        }

        // Reads one template file; its root element names the template type (e.g. <SL_Skill>).
        public static ContentTemplate ReadTemplate(string file)
        {
            string root;
            using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                reader.MoveToContent();
                root = reader.LocalName;
            }
            Type type = PackTypes.FirstOrDefault(t => t.Name == root);
            if (type == null) return null;
            using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                return (ContentTemplate)new XmlSerializer(type).Deserialize(reader);
        }
    }
}
