/*
 * Holds fixed blow sequences for the furnace boss and picks one per attack cycle. The close combos
 * are always eligible, and the fury combos are added to the rotation only when rage is on. Shot
 * and DoubleShot are standalone one- and two-shot sequences.
 */
namespace CodexChefeFornalha
{
    public static class FurnaceCombos
    {
        /// <summary>
        /// readonly fixes only the array reference, and Select hands out these inner arrays
        /// themselves, so a caller that edits one changes the catalog.
        /// </summary>
        public static readonly FurnaceBlow[][] Close = {
            new [] {FurnaceBlow.Right, FurnaceBlow.Left},
            new [] {FurnaceBlow.Right, FurnaceBlow.Left, FurnaceBlow.Heavy},
            new [] {FurnaceBlow.Delayed, FurnaceBlow.Left},
            new [] {FurnaceBlow.Right, FurnaceBlow.Left, FurnaceBlow.Slam},
            new [] {FurnaceBlow.Left, FurnaceBlow.Right, FurnaceBlow.HeavyLeft},
            new [] {FurnaceBlow.Left, FurnaceBlow.Delayed, FurnaceBlow.Left},
            new [] {FurnaceBlow.HeavyLeft, FurnaceBlow.Right, FurnaceBlow.Shot},
            new [] {FurnaceBlow.Right, FurnaceBlow.Left, FurnaceBlow.Right, FurnaceBlow.Heavy}
        };
        public static readonly FurnaceBlow[][] Fury = {
            new [] {FurnaceBlow.Right, FurnaceBlow.Left, FurnaceBlow.HeavyLeft, FurnaceBlow.Slam},
            new [] {FurnaceBlow.Left, FurnaceBlow.Right, FurnaceBlow.Shot, FurnaceBlow.Slam}
        };
        public static readonly FurnaceBlow[] Shot = {FurnaceBlow.Shot};
        public static readonly FurnaceBlow[] DoubleShot = {FurnaceBlow.Shot, FurnaceBlow.Shot};
        /// <summary>
        /// Rotates through Close, then Fury, by cycle modulo the pool size; cycle is expected to be
        /// non-negative. With rage off, cycle 10 gives index 2 of 8 and returns Close[2]; with rage
        /// on, cycle 9 gives index 9 of 10 and returns Fury[1].
        /// </summary>
        public static FurnaceBlow[] Select(int cycle, bool rage)
        {
            int pool = Close.Length + (rage ? Fury.Length : 0);
            int index = cycle % pool;
            return index < Close.Length ? Close[index] : Fury[index - Close.Length];
        }
    }
}
