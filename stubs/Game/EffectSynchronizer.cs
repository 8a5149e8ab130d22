// Stand-in for the game's EffectSynchronizer: the owner (item, skill, blast) whose child effects run on a character.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectSynchronizer : MonoBehaviour
{
    public enum EffectCategories { None, Normal, Activation, Hit, Block, Reference, DoneByStarter }

    // Runs every child effect of the category on the affected character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SynchronizeEffects(EffectCategories _category, Character _affectedCharacter, Vector3 _pos, Vector3 _dir)
    {
        RunEffects(_category, _affectedCharacter, _pos, _dir);
    }

    public void SynchronizeEffects(EffectCategories _category, Character _affectedCharacter)
    {
        Vector3 pos = _affectedCharacter != null ? _affectedCharacter.transform.position : transform.position;
        SynchronizeEffects(_category, _affectedCharacter, pos, transform.forward);
    }

    protected void RunEffects(EffectCategories _category, Character _affectedCharacter, Vector3 _pos, Vector3 _dir)
    {
        foreach (Effect effect in GetComponentsInChildren<Effect>(true))
            if (effect.ParentSynchronizer == this && effect.Category == _category)
                effect.Activate(_affectedCharacter, _pos, _dir);
    }
}
