// Stand-in for the game's SummonAI effect: a copy of the summoned character appears beside the caster, on its side, as its current summon.
using UnityEngine;

public class SummonAI : Effect
{
    public Transform SummonedPrefab;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Character caster = SourceCharacter;
        if (SummonedPrefab == null || caster == null) return;
        // One summon at a time: the old one goes.
        caster.DestroyCurrentSummon();
        Transform copy = Instantiate(SummonedPrefab, caster.transform.position + caster.transform.forward * 1.5f, caster.transform.rotation);
        copy.gameObject.name = SummonedPrefab.name;
        copy.gameObject.SetActive(true);
        Character summon = copy.GetComponent<Character>();
        if (summon == null) return;
        summon.ChangeFaction(caster.Faction, true);
        caster.SetCurrentSummon(summon);
    }
}
