/*
 * Applies a temporary set of stat stacks for one shape (Giant, Troll or Wolf) to a character and
 * takes them off again on Dispose, working as a single-use lease. Apply snapshots current and
 * maximum health, mana and stamina into Pools. It then adds each stack through the private
 * CharacterStats.GetStat method found by reflection. Refresh recomputes the maxima and resizes the
 * current pools from that snapshot. Stacks are recorded in entries under a per-instance source
 * key, and a failed Apply rolls back and marks the lease used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CodexMetamorfo
{
    internal sealed class MorphStats : IDisposable
    {
        /// <summary>
        /// Resolved once for the type; if no matching signature exists this is null and Apply
        /// throws.
        /// </summary>
        static readonly MethodInfo GetStat = typeof(CharacterStats).GetMethod(
            "GetStat",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new[] { typeof(CharacterStats.StatType) },
            null);
        readonly Character owner;
        readonly CharacterStats stats;
        /// <summary>
        /// Unique per lease, so RemoveStack with this source only targets stacks this lease added,
        /// even when several leases touch the same stat.
        /// </summary>
        readonly string source = "Codex.Metamorfo." + Guid.NewGuid().ToString("N");
        readonly List<Entry> entries = new List<Entry>();
        bool disposed;

        internal MorphStats(Character value)
        {
            owner = value;
            stats = value.Stats;
        }

        internal void Apply(FormKind kind)
        {
            // A lease applies once: entries must be empty, so a second Apply on a live lease
            // throws instead of doubling the bonuses.
            if (disposed || entries.Count != 0 || stats == null || GetStat == null)
                throw new InvalidOperationException("Invalid stat lease");
            // Taken before any stack changes a maximum, so Refresh can resize current values
            // against the old maximum.
            Pools before = new Pools(stats);
            try
            {
                if (kind == FormKind.Giant)
                {
                    Add(CharacterStats.StatType.Health, 0.5f, true);
                    Add(CharacterStats.StatType.Stamina, 0.5f, true);
                    Add(CharacterStats.StatType.Mana, 0.5f, true);
                    Add(CharacterStats.StatType.DamageResistance, 20f, false);
                    Add(CharacterStats.StatType.ImpactResistance, 200f, false);
                    Add(CharacterStats.StatType.MovementSpeed, 0.2f, true);
                }
                else if (kind == FormKind.Troll)
                {
                    Add(CharacterStats.StatType.Health, 1.5f, true);
                    Add(CharacterStats.StatType.Stamina, -0.5f, true);
                    Add(CharacterStats.StatType.PhysicalResistance, 30f, false);
                }
                else if (kind == FormKind.Wolf)
                {
                    Add(CharacterStats.StatType.Health, -0.5f, true);
                    Add(CharacterStats.StatType.MovementSpeed, 3.5f, true);
                }
                else
                    throw new ArgumentOutOfRangeException("kind");
                Refresh(before);
            }
            catch
            {
                // Any failure, including an unknown kind, removes the stacks already added,
                // resizes pools back from the snapshot and rethrows; setting disposed first turns
                // a later Dispose into a no-op.
                disposed = true;
                RemoveEntries();
                Refresh(before);
                throw;
            }
        }

        /// <summary>
        /// The bool is passed to AddStack and stored in the entry so RemoveStack later receives the
        /// same value.
        /// </summary>
        void Add(CharacterStats.StatType kind, float value, bool modifier)
        {
            Stat stat = (Stat)GetStat.Invoke(stats, new object[] { kind });
            if (stat == null)
                throw new InvalidOperationException("Native stat unavailable: " + kind);
            // Recorded before AddStack, so a rollback after a partial add still visits this stat.
            entries.Add(new Entry { Stat = stat, Modifier = modifier });
            stat.AddStack(new StatStack(source, value, new Tag[0]), modifier);
            stat.Update();
        }

        void Refresh(Pools before)
        {
            stats.RefreshVitalMaxStat(false);
            stats.UpdateStats();
            // Dead or zero-health characters only get recomputed maxima; their current pools are
            // not resized.
            if (owner == null || !owner.Alive || stats.CurrentHealth <= 0f)
                return;
            stats.SetHealth(MorphRules.ResizePool(before.Health, before.HealthMax,
                stats.ActiveMaxHealth));
            stats.SetMana(MorphRules.ResizePool(before.Mana, before.ManaMax,
                stats.ActiveMaxMana));
            float stamina = MorphRules.ResizePool(before.Stamina, before.StaminaMax,
                stats.ActiveMaxStamina);
            // Stamina is changed by the difference from its current value instead of being set
            // directly.
            stats.AffectStamina(stamina - stats.CurrentStamina);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Apply throws on null stats, so nothing can have been added and only the list needs
            // clearing.
            if (stats == null)
            {
                entries.Clear();
                return;
            }
            Pools before = new Pools(stats);
            RemoveEntries();
            Refresh(before);
        }

        void RemoveEntries()
        {
            foreach (Entry item in entries)
            {
                item.Stat.RemoveStack(source, item.Modifier);
                item.Stat.Update();
            }
            entries.Clear();
        }

        /// <summary>
        /// Current values and active maxima captured before a stat change, used by Refresh as the
        /// old side of each resize.
        /// </summary>
        struct Pools
        {
            internal float Health;
            internal float Mana;
            internal float Stamina;
            internal float HealthMax;
            internal float ManaMax;
            internal float StaminaMax;

            internal Pools(CharacterStats value)
            {
                Health = value.CurrentHealth;
                Mana = value.CurrentMana;
                Stamina = value.CurrentStamina;
                HealthMax = value.ActiveMaxHealth;
                ManaMax = value.ActiveMaxMana;
                StaminaMax = value.ActiveMaxStamina;
            }
        }

        struct Entry
        {
            internal Stat Stat;
            internal bool Modifier;
        }
    }
}
