// The game closing when its input ends: the player is saved, the mod loader's plug-ins are destroyed (their OnDestroy runs), then every other object.
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class GameHost
    {
        public void Quit()
        {
            // The game saves the player as it closes; the mod library writes its per-character save files.
            SideLoader.SaveData.PlayerSaveExtension.SaveAll(Player, true);
            Object.DestroyImmediate(BepInEx.Bootstrap.Chainloader.ManagerObject);
            foreach (GameObject go in Engine.Objects().Where(g => g && g.transform.parent == null).ToArray()) Object.DestroyImmediate(go);
        }
    }
}
