// Stand-in for the game's Weapon: an equipment with a weapon type and block angles.
using UnityEngine;

public class Weapon : Equipment
{
    public enum WeaponType
    {
        Sword_1H = 0, Axe_1H = 1, Mace_1H = 2, Dagger_OH = 30, Chakram_OH = 40, Pistol_OH = 45, Halberd_2H = 50,
        Sword_2H = 51, Axe_2H = 52, Mace_2H = 53, Spear_2H = 54, Arrow = 100, Bow = 200, Shield = 100000,
        FistW_2H = 55, HeavyWand = 56, Lantern = 1001
    }

    public const float BLOCK_ANGLE = 90f;
    public const float SHIELD_BLOCK_ANGLE = 120f;

    public WeaponType Type = WeaponType.Sword_1H;
    public bool Imbued { get { return FirstImbue != null; } }
    public ImbueEffectPreset FirstImbue;
    public float ImbueRemaining;

    public bool TwoHanded { get { return Type >= WeaponType.Halberd_2H && Type < WeaponType.Arrow; } }

    // Puts an imbue preset on the weapon for the given time.
    public void AddImbueEffect(ImbueEffectPreset _effect, float _duration)
    {
        FirstImbue = _effect;
        ImbueRemaining = _duration;
    }

    protected virtual void Update()
    {
        if (FirstImbue == null) return;
        ImbueRemaining -= Time.deltaTime;
        if (ImbueRemaining <= 0f) FirstImbue = null;
    }
}
