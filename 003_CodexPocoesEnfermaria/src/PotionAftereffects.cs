/*
 * Runs on the local player's character and supplies the two after-effects the status templates
 * lack: it applies Exhausted when Breath ends, and it drains 2 health per second while Blood
 * lasts.
 */
namespace CodexPocoesEnfermaria;

using UnityEngine;

public sealed class PotionAftereffects : MonoBehaviour
{
    private Character owner;
    private bool breathWasActive;
    private float nextBloodTick;

    private void Awake() => owner = GetComponent<Character>();

    private void Update()
    {
        if (owner == null || !owner.IsLocalPlayer || !owner.Alive || owner.StatusEffectMngr == null) return;
        NetworkLevelLoader loader = NetworkLevelLoader.Instance;
        if (loader == null || !loader.IsOverallLoadingDone || loader.IsGameplayPaused) return;

        bool breathActive = Active(Plugin.BreathStatus);
        // Fires only on the frame Breath goes from active to inactive.
        if (breathWasActive && !breathActive)
        {
            StatusEffect exhausted = ResourcesPrefabManager.Instance?.GetStatusEffectPrefab(Plugin.ExhaustedStatus);
            if (exhausted != null)
            {
                // Removing any existing Exhausted first means a fresh copy is added.
                owner.StatusEffectMngr.RemoveStatusWithIdentifierName(Plugin.ExhaustedStatus);
                owner.StatusEffectMngr.AddStatusEffect(exhausted, owner);
            }
        }
        breathWasActive = breathActive;

        // Zero means no tick is scheduled, so the first active frame sets one a second ahead. For
        // example, Blood seen at 10.0 drains at 11.0, 12.0 and so on.
        if (!Active(Plugin.BloodStatus)) { nextBloodTick = 0f; return; }
        if (nextBloodTick == 0f) nextBloodTick = Time.time + 1f;
        if (Time.time < nextBloodTick) return;
        nextBloodTick = Time.time + 1f;
        owner.Stats?.AffectHealth(-2f);
    }

    private bool Active(string id) => owner.StatusEffectMngr.GetStatusEffectOfName(id)?.IsActive ?? false;
}
