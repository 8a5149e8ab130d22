/*
 * Central constants for the plugin: its identity strings, its own item and skill ids, ids of game
 * items the code checks, and status-effect identifier names. The integer ids are compared with
 * ItemID or passed to IsItemLearned. The strings are what StatusService passes to
 * GetStatusEffectPrefab and GetStatusEffectOfName, so each must match the registered status name
 * exactly.
 */
namespace Lamplighter
{
    internal static class LamplighterIds
    {
        /// <summary>
        /// Identity values for the plugin, kept together in one place.
        /// </summary>
        internal const string PluginGuid = "com.lamplighter.outward";
        internal const string PluginName = "Lamplighter";
        internal const string PluginVersion = "0.9.30";

        /// <summary>
        /// Skill ids form a descending negative run. LanternFlameTargetAdapter matches blasts
        /// against LanternFlame, and BrilliantFlame is tested with IsItemLearned to widen the
        /// check.
        /// </summary>
        internal const int LanternFlame = -59880;
        internal const int ArcaneKindling = -59881;
        internal const int DazzlingFlash = -59882;
        internal const int TemperedGlow = -59883;
        internal const int GuidingLight = -59884;
        internal const int SetTheBeacon = -59885;
        internal const int CastShadow = -59886;
        internal const int BrilliantFlame = -59887;
        internal const int SustainedFlame = -59888;
        internal const int ConsumeTheShadow = -59889;

        /// <summary>
        /// This run continues the same descending sequence, and its names pair with the status
        /// names below.
        /// </summary>
        internal const int LivingFire = -59890;
        internal const int LivingFrost = -59891;
        internal const int LivingElectric = -59892;
        internal const int LivingEthereal = -59893;
        internal const int LivingDecay = -59894;
        internal const int LivingPhysical = -59895;
        internal const int TemperedCold = -59896;
        internal const int TemperedHeat = -59897;
        internal const int TemperedWeather = -59898;
        internal const int BeaconWeaken = -59899;
        internal const int ShadowEssence = -59900;
        internal const int BeaconActive = -59902;
        internal const int BoundShadow = -59903;
        internal const int SustainedFlameActive = -59904;
        internal const int BeaconSapped = -59905;
        /// <summary>
        /// The six Brilliant entries pair with the status names that StatusService selects by
        /// lantern element.
        /// </summary>
        internal const int BrilliantScorched = -59906;
        internal const int BrilliantChilled = -59907;
        internal const int BrilliantDoomed = -59908;
        internal const int BrilliantHaunted = -59909;
        internal const int BrilliantCursed = -59910;
        internal const int BrilliantPain = -59911;
        internal const int CopperBleeding = -59912;
        internal const int CopperExtremeBleeding = -59913;
        internal const int VirginPoison = -59914;
        internal const int VirginExtremePoison = -59915;

        /// <summary>
        /// Ids of existing game items. The three lantern ids drive the item-id fallback in
        /// ResolveElement, and SoulLantern also marks fuel as unlimited in TryResolve.
        /// </summary>
        internal const int VanillaFlamethrower = 8100090;
        internal const int ManaPush = 8100130;
        internal const int SoulLantern = 5100080;
        internal const int ElectricLantern = 5100090;
        internal const int FrostLantern = 5100070;

        /// <summary>
        /// Status names are compared as exact strings, so changing one here without changing the
        /// matching registered status breaks every lookup for it.
        /// </summary>
        internal const string LivingFireStatus = "Lamplighter Living Flame (Fire)";
        internal const string LivingFrostStatus = "Lamplighter Living Flame (Frost)";
        internal const string LivingElectricStatus = "Lamplighter Living Flame (Electric)";
        internal const string LivingEtherealStatus = "Lamplighter Living Flame (Ethereal)";
        internal const string LivingDecayStatus = "Lamplighter Living Flame (Decay)";
        internal const string LivingPhysicalStatus = "Lamplighter Living Flame (Physical)";
        internal const string TemperedColdStatus = "Lamplighter Tempered Glow (Cold)";
        internal const string TemperedHeatStatus = "Lamplighter Tempered Glow (Heat)";
        internal const string TemperedWeatherStatus = "Lamplighter Tempered Glow (Weather)";
        internal const string BeaconWeakenStatus = "Lamplighter Beacon Weaken";
        internal const string BeaconSappedStatus = "Lamplighter Beacon Sapped";
        internal const string ShadowEssenceStatus = "Lamplighter Shadow Essence";
        internal const string BeaconActiveStatus = "Lamplighter Beacon Active";
        internal const string BoundShadowStatus = "Lamplighter Bound Shadow";
        internal const string SustainedFlameStatus = "Lamplighter Sustained Flame";
        /// <summary>
        /// ApplyElementalHex and BuildUpElementalHex choose among these six names by lantern
        /// element, with Scorched as the fallback.
        /// </summary>
        internal const string BrilliantScorchedStatus = "Lamplighter Brilliant Scorched";
        internal const string BrilliantChilledStatus = "Lamplighter Brilliant Chilled";
        internal const string BrilliantDoomedStatus = "Lamplighter Brilliant Doomed";
        internal const string BrilliantHauntedStatus = "Lamplighter Brilliant Haunted";
        internal const string BrilliantCursedStatus = "Lamplighter Brilliant Cursed";
        internal const string BrilliantPainStatus = "Lamplighter Brilliant Pain";
        internal const string CopperBleedingStatus = "Lamplighter Copper Bleeding";
        internal const string CopperExtremeBleedingStatus = "Lamplighter Copper Extreme Bleeding";
        internal const string VirginPoisonStatus = "Lamplighter Virgin Poison";
        internal const string VirginExtremePoisonStatus = "Lamplighter Virgin Extreme Poison";
    }
}
