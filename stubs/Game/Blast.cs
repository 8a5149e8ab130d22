// Stand-in for the game's blasts and projectiles: a blast hits the characters within its radius and runs its effects on each.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Blast : EffectSynchronizer
{
    public Effect ParentEffect;
    public float Radius = 1f;
    public float Lifespan = 1f;
    public bool IgnoreShooter = true;
    public Character SourceCharacter { get { return ParentEffect != null ? ParentEffect.SourceCharacter : null; } }
    public readonly List<Character> HitCharacters = new List<Character>();

    // Fires the blast where it stands.
    public void Shoot() { BaseShoot(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void BaseShoot()
    {
        HitCharacters.Clear();
        Vector3 center = transform.position;
        if (CharacterManager.Instance != null)
            foreach (Character c in new List<Character>(CharacterManager.Instance.Characters.Values))
            {
                if (c == null || !c.Alive || (IgnoreShooter && c == SourceCharacter)) continue;
                if (Vector3.Distance(c.transform.position, center) > Radius) continue;
                HitCharacters.Add(c);
                SynchronizeEffects(EffectCategories.Hit, c, c.transform.position, (c.transform.position - center).normalized);
            }
        if (Lifespan >= 0f && gameObject.scene.IsValid()) Destroy(gameObject, Lifespan);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SynchronizeEffects(EffectCategories _category, Character _affectedCharacter, Vector3 _pos, Vector3 _dir)
    {
        RunEffects(_category == EffectCategories.Hit ? EffectCategories.Normal : _category, _affectedCharacter, _pos, _dir);
        if (_category == EffectCategories.Hit) RunEffects(EffectCategories.Hit, _affectedCharacter, _pos, _dir);
    }
}

// Stand-in for the game's lantern cone blast: a blast with one flame particle per element.
public class LanternConeBlast : Blast
{
    public ParticleSystem FXFire;
    public ParticleSystem FXLightning;
    public ParticleSystem FXEthereal;
    public ParticleSystem FXIce;
    public ParticleSystem FXDecay;
    public ParticleSystem FXCopper;

    // The cone plays the flame of the lantern its source holds (frost, electric, soul, else fire), then hits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void BaseShoot()
    {
        Equipment lantern = SourceCharacter != null ? SourceCharacter.LeftHandEquipment : null;
        int id = lantern != null ? lantern.ItemID : 0;
        ParticleSystem flame = id == 5100070 ? FXIce : id == 5100090 ? FXLightning : id == 5100080 ? FXEthereal : FXFire;
        if (flame != null) flame.Play(true);
        base.BaseShoot();
    }
}

// Stand-in for the game's ShootBlast effect: spawns a copy of its base blast at the target (or the source) and fires it.
public class ShootBlast : Effect
{
    public Blast BaseBlast;
    public float BlastLifespan = 1f;
    public Blast LastBlast { get; private set; }

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (BaseBlast == null) return;
        Vector3 pos = _affectedCharacter != null ? _affectedCharacter.transform.position : transform.position;
        Blast blast = Instantiate(BaseBlast, pos, Quaternion.identity);
        blast.gameObject.SetActive(true);
        blast.ParentEffect = this;
        blast.Lifespan = BlastLifespan;
        LastBlast = blast;
        blast.Shoot();
    }
}

// Stand-in for the game's Projectile: a moving shot that an effect fires.
public class Projectile : EffectSynchronizer
{
    public Effect ParentEffect;
    public float Speed = 20f;
    public float Lifespan = 5f;
}

// Stand-in for the game's VFXSystem: a visual effect that plays on a character (its state only).
public class VFXSystem : MonoBehaviour
{
    public bool IsPlaying { get; private set; }
    public Character Source { get; private set; }
    public Character Target { get; private set; }

    public void Play(Character _source, Character _target)
    {
        Source = _source;
        Target = _target;
        IsPlaying = true;
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
    }

    public void Stop()
    {
        IsPlaying = false;
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true);
    }
}
