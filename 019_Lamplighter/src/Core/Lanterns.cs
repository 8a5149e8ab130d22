/*
 * Treats a one-handed item in a character's left hand as a lantern and tracks its fuel through the
 * item's durability. TryResolve must succeed first. It builds a LanternProfile that pins the
 * equipment, its element and whether its fuel is unlimited, and IsLit, HasFuel, SpendFuel and
 * RestoreFuel then read or change that same equipment. The element is taken from the first
 * recognised enchantment, then from the lantern item id, and otherwise is Fire. The profile maps
 * that element to a light colour and to the game's damage type, and both fall back to the fire
 * values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lamplighter.Core;

internal enum LanternElement
{
    Fire,
    Frost,
    Electric,
    Ethereal,
    Decay,
    Physical
}

/// <summary>
/// Keeps a reference to the live Equipment rather than copied values, so durability checks made
/// through a profile always read the item's current state. The setters are private, so only the
/// constructor sets the element and fuel mode.
/// </summary>
internal sealed class LanternProfile
{
    internal LanternProfile(Equipment equipment, LanternElement element, bool infiniteFuel)
    {
        Equipment = equipment;
        Element = element;
        InfiniteFuel = infiniteFuel;
    }

    internal Equipment Equipment { get; private set; }

    internal LanternElement Element { get; private set; }

    internal bool InfiniteFuel { get; private set; }

    /// <summary>
    /// Fire, and any element without its own case, takes the default branch.
    /// </summary>
    internal Color LightColor
    {
        get
        {
            switch (Element)
            {
                case LanternElement.Frost: return new Color(0.35f, 0.78f, 1.0f);
                case LanternElement.Electric: return new Color(0.72f, 0.83f, 1.0f);
                case LanternElement.Ethereal: return new Color(0.62f, 0.34f, 1.0f);
                case LanternElement.Decay: return new Color(0.35f, 0.86f, 0.26f);
                case LanternElement.Physical: return new Color(1.0f, 0.34f, 0.06f);
                default: return new Color(1.0f, 0.42f, 0.12f);
            }
        }
    }

    /// <summary>
    /// The property is named DamageType, which hides the game's DamageType type inside this class,
    /// so the return values need global:: to reach that type.
    /// </summary>
    internal DamageType.Types DamageType
    {
        get
        {
            switch (Element)
            {
                case LanternElement.Frost: return global::DamageType.Types.Frost;
                case LanternElement.Electric: return global::DamageType.Types.Electric;
                case LanternElement.Ethereal: return global::DamageType.Types.Ethereal;
                case LanternElement.Decay: return global::DamageType.Types.Decay;
                case LanternElement.Physical: return global::DamageType.Types.Physical;
                default: return global::DamageType.Types.Fire;
            }
        }
    }
}

internal sealed class LanternResolver
{
    /// <summary>
    /// Keys are compared against the item's active enchantment ids. No entry yields Fire or
    /// Ethereal, so those elements come only from the item id or from the default.
    /// </summary>
    private static readonly Dictionary<int, LanternElement> EnchantmentElements = new Dictionary<int, LanternElement>
    {
        { 18, LanternElement.Decay },
        { 19, LanternElement.Physical },
        { 20, LanternElement.Electric },
        { 21, LanternElement.Frost }
    };

    /// <summary>
    /// Any one-handed item in the left hand is accepted; nothing else is checked. Fuel counts as
    /// unlimited for the Soul Lantern id or when MaxDurability is 0 or less, so an item that has no
    /// durability never runs dry.
    /// </summary>
    internal bool TryResolve(Character character, out LanternProfile profile)
    {
        profile = null;
        if (character == null)
        {
            return false;
        }

        Equipment equipment = character.LeftHandEquipment;
        if (equipment == null || equipment.IKType != Equipment.IKMode.OneHanded)
        {
            return false;
        }

        LanternElement element = ResolveElement(equipment);
        bool infinite = equipment.ItemID == LamplighterIds.SoulLantern || equipment.MaxDurability <= 0f;
        profile = new LanternProfile(equipment, element, infinite);
        return true;
    }

    /// <summary>
    /// A lantern whose LitStatus is Lit but whose finite durability has reached 0 still reports
    /// unlit.
    /// </summary>
    internal bool IsLit(LanternProfile profile)
    {
        if (profile == null || profile.Equipment == null)
        {
            return false;
        }

        return profile.Equipment.LitStatus == Item.Lit.Lit
            && (profile.InfiniteFuel || profile.Equipment.CurrentDurability > 0f);
    }

    /// <summary>
    /// The comparison uses &gt;=, so a cost exactly equal to the remaining durability passes. For
    /// example, durability 4 with amount 4 returns true.
    /// </summary>
    internal bool HasFuel(LanternProfile profile, float amount)
    {
        return profile != null
            && profile.Equipment != null
            && (profile.InfiniteFuel || profile.Equipment.CurrentDurability >= amount);
    }

    /// <summary>
    /// Checks fuel before spending, so a failed call changes nothing. With durability 10, an amount
    /// of 4 reduces it to 6 and returns true, while an amount of 12 returns false. A zero or
    /// negative amount, or an unlimited lantern, returns true and leaves durability untouched.
    /// </summary>
    internal bool SpendFuel(LanternProfile profile, float amount)
    {
        if (!HasFuel(profile, amount))
        {
            return false;
        }

        if (!profile.InfiniteFuel && amount > 0f)
        {
            profile.Equipment.ReduceDurability(amount);
        }
        return true;
    }

    /// <summary>
    /// Refuses unlimited lanterns and lanterns that are already full. Otherwise it passes the
    /// amount unchanged to RepairAmount and reports true even when the amount is 0.
    /// </summary>
    internal bool RestoreFuel(LanternProfile profile, float amount)
    {
        if (profile == null
            || profile.Equipment == null
            || profile.InfiniteFuel
            || profile.Equipment.CurrentDurability >= profile.Equipment.MaxDurability)
        {
            return false;
        }

        profile.Equipment.RepairAmount(amount);
        return true;
    }

    /// <summary>
    /// Enchantments are checked before the item id, in the order ActiveEnchantmentIDs yields them,
    /// and the first mapped id wins. A Frost Lantern carrying a mapped enchantment therefore takes
    /// that enchantment's element.
    /// </summary>
    private static LanternElement ResolveElement(Equipment equipment)
    {
        if (equipment.ActiveEnchantmentIDs != null)
        {
            foreach (int enchantmentId in equipment.ActiveEnchantmentIDs)
            {
                LanternElement element;
                if (EnchantmentElements.TryGetValue(enchantmentId, out element))
                {
                    return element;
                }
            }
        }

        switch (equipment.ItemID)
        {
            case LamplighterIds.FrostLantern: return LanternElement.Frost;
            case LamplighterIds.ElectricLantern: return LanternElement.Electric;
            case LamplighterIds.SoulLantern: return LanternElement.Ethereal;
            default: return LanternElement.Fire;
        }
    }
}
