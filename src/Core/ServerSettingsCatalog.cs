/*
 * Builds, once and on first use, a fixed list of editable server settings. Each entry carries a
 * display category, section header, label, description, INI file kind, INI section and key, value
 * type and default string. Build adds entries in source order through a local helper that drops
 * any whose key Ini.IsSecretKey flags, then rewrites every Id so it includes the category. The
 * resulting list backs All, which ForCategory filters and CountsByCategory tallies against the
 * fixed Categories array. Because Ids are assigned after each entry is created, no Id is final
 * until Build returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BradaBex.Core
{
    public static class ServerSettingsCatalog
    {
        /// <summary>
        /// Display order of the categories, and the exact strings that entries' Category values
        /// must match. ForCategory and CountsByCategory match them with ordinal, case-sensitive
        /// equality, so a spelling difference in an entry leaves it out of every category view. The
        /// nine names must stay distinct, because CountsByCategory uses them as dictionary keys and
        /// ToDictionary throws on a duplicate key. "Config Files" has no entries in Build.
        /// </summary>
        public static readonly string[] Categories = new[]
        {
            "Main", "General", "Dinos General and Taming", "Rates", "Breeding",
            "Stat Multipliers", "Day and Night Cycle", "Decay and Spoil", "Config Files"
        };

        /// <summary>
        /// The default Lazy constructor makes the first access run Build exactly once, even with
        /// concurrent callers, and every later access returns that same list instance.
        /// </summary>
        private static readonly Lazy<List<SettingDef>> AllLazy = new Lazy<List<SettingDef>>(Build);

        /// <summary>
        /// Exposes the single shared list as read-only, but the SettingDef objects inside are
        /// reference types whose Ids Build has already mutated, so changing their properties here
        /// changes them for every caller.
        /// </summary>
        public static IReadOnlyList<SettingDef> All { get { return AllLazy.Value; } }

        /// <summary>
        /// Filters lazily, so each enumeration of the result walks All again. Entries come back in
        /// Build's insertion order, and a category name not in the list, or null, simply yields an
        /// empty sequence.
        /// </summary>
        public static IEnumerable<SettingDef> ForCategory(string cat)
        {
            return All.Where(s => s.Category == cat);
        }

        public static Dictionary<string, int> CountsByCategory()
        {
            // Makes one pass over All per category, which is nine passes in all. "Config Files" is
            // forced to 0 without counting, and any other category with no entries also gets 0
            // from Count. For example, "Day and Night Cycle" has three entries in Build and counts
            // 3, unless Ini.IsSecretKey filtered one out.
            return Categories.ToDictionary(
                c => c,
                c => c == "Config Files" ? 0 : All.Count(s => s.Category == c));
        }

        /// <summary>
        /// Creates a SettingDef without any validation of its arguments. The Id set here only lasts
        /// until the renaming loops at the end of Build overwrite it, so nothing should rely on the
        /// key@section form outside Build.
        /// </summary>
        private static SettingDef B(string cat, string hdr, string label, string desc, IniFileKind file, string sec, string key, SettingType ty, string def)
        {
            return new SettingDef {
                Id = key + "@" + sec,  /* placeholder - will be replaced after dedup */
                Category = cat, SectionHeader = hdr, Label = label, Description = desc,
                File = file, IniSection = sec, Key = key, Type = ty, DefaultValue = def
            };
        }

        /// <summary>
        /// Runs only through AllLazy. It returns a new list whose order is exactly the order of the
        /// A calls below, and that order is also the order the dedup numbering follows.
        /// </summary>
        private static List<SettingDef> Build()
        {
            // Local list captured by the A helper below. It is returned as-is at the end, becoming
            // the single instance that All exposes.
            var L = new List<SettingDef>();
            // Only filters by key and never checks for duplicates. The same key may be added
            // several times, under the same category or under different ones.
            void A(SettingDef k) { if (!Ini.IsSecretKey(k.Key)) L.Add(k); }

            // MAIN
            A(B("Main","Session","Max Players","Maximum players allowed on this server.", IniFileKind.GameUserSettings,"ServerSettings","MaxPlayers",SettingType.Int,"70"));
            // XPMultiplier also appears under "Rates" with the same section. The category suffix
            // added at the end of Build gives them different Ids:
            // "XPMultiplier@ServerSettings@Main" here and "XPMultiplier@ServerSettings@Rates"
            // there.
            A(B("Main","Session","XP Multiplier","Global experience multiplier.", IniFileKind.GameUserSettings,"ServerSettings","XPMultiplier",SettingType.Float,"1"));
            // The same key and section are repeated under "Dinos General and Taming" with a
            // different label. Each copy is a separate SettingDef object, told apart only by its
            // Category.
            A(B("Main","Session","Taming Speed","Taming speed multiplier.", IniFileKind.GameUserSettings,"ServerSettings","TamingSpeedMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Harvest Amount","Harvest amount multiplier.", IniFileKind.GameUserSettings,"ServerSettings","HarvestAmountMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Harvest Health","Harvest health multiplier (resource node HP).", IniFileKind.GameUserSettings,"ServerSettings","HarvestHealthMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Resources Respawn Period","Resource respawn period multiplier.", IniFileKind.GameUserSettings,"ServerSettings","ResourcesRespawnPeriodMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Player Character Water Drain","Player water drain multiplier.", IniFileKind.GameUserSettings,"ServerSettings","PlayerCharacterWaterDrainMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Player Character Food Drain","Player food drain multiplier.", IniFileKind.GameUserSettings,"ServerSettings","PlayerCharacterFoodDrainMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Dino Character Food Drain","Dino food drain multiplier.", IniFileKind.GameUserSettings,"ServerSettings","DinoCharacterFoodDrainMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Player Character Stamina Drain","Player stamina drain multiplier.", IniFileKind.GameUserSettings,"ServerSettings","PlayerCharacterStaminaDrainMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Dino Character Stamina Drain","Dino stamina drain multiplier.", IniFileKind.GameUserSettings,"ServerSettings","DinoCharacterStaminaDrainMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Player Character Health Recovery","Player health recovery multiplier.", IniFileKind.GameUserSettings,"ServerSettings","PlayerCharacterHealthRecoveryMultiplier",SettingType.Float,"1"));
            A(B("Main","Session","Dino Character Health Recovery","Dino health recovery multiplier.", IniFileKind.GameUserSettings,"ServerSettings","DinoCharacterHealthRecoveryMultiplier",SettingType.Float,"1"));

            // GENERAL / Miscellaneous
            A(B("General","Miscellaneous","Max Tribe Members","Max players in tribe; 0 means unlimited.", IniFileKind.GameUserSettings,"ServerSettings","MaxTribeSize",SettingType.Int,"0"));
            // Bool defaults are written as "False". SettingValue's comparison is case-insensitive
            // and treats "0" and "1" as booleans, so the casing here does not affect IsDefault.
            A(B("General","Miscellaneous","Always Allow Structure Pickup","Allow picking up structures without the usual timer.", IniFileKind.GameUserSettings,"ServerSettings","AlwaysAllowStructurePickup",SettingType.Bool,"False"));
            A(B("General","Miscellaneous","Allow Flyer Carry (PvE)","Allow flyers to carry in PvE.", IniFileKind.GameUserSettings,"ServerSettings","AllowFlyerCarryPvE",SettingType.Bool,"False"));
            // Defaults are plain strings, such as "0.5" for this Float entry. Nothing in Build
            // parses them against the declared SettingType.
            A(B("General","Miscellaneous","Structure Pickup Hold Duration","Seconds to hold for structure pickup.", IniFileKind.GameUserSettings,"ServerSettings","StructurePickupHoldDuration",SettingType.Float,"0.5"));
            A(B("General","Miscellaneous","Structure Pickup Time After Placement","Seconds after place before pickup is allowed.", IniFileKind.GameUserSettings,"ServerSettings","StructurePickupTimeAfterPlacingMultiplier",SettingType.Float,"1"));
            A(B("General","Miscellaneous","Clamp Item Stats","Clamp item stats to official ranges.", IniFileKind.GameUserSettings,"ServerSettings","ItemStatClamps",SettingType.Bool,"False"));
            A(B("General","Miscellaneous","Enable Damage Numbers","Show floating damage numbers.", IniFileKind.GameUserSettings,"ServerSettings","ShowFloatingDamageText",SettingType.Bool,"False"));
            // Unlike the GameUserSettings entries under "ServerSettings", this one uses
            // IniFileKind.GameIni and a different section string. The section is part of both the
            // dedup grouping key and the Id, so this entry's Id ends up as
            // "bAllowUnlimitedRespecs@/script/shootergame.shootergamemode@General".
            A(B("General","Miscellaneous","Allow Unlimited Respecs","Turns off the cooldown on mindwipe tonics.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","bAllowUnlimitedRespecs",SettingType.Bool,"False"));
            A(B("General","Miscellaneous","Override Structure Platform Prevention","Allow building on platform saddles more freely.", IniFileKind.GameUserSettings,"ServerSettings","OverrideStructurePlatformPrevention",SettingType.Bool,"False"));
            A(B("General","Miscellaneous","Prevent Offline PvP","Enable offline raid protection.", IniFileKind.GameUserSettings,"ServerSettings","PreventOfflinePvP",SettingType.Bool,"False"));
            A(B("General","Miscellaneous","Prevent Offline PvP Interval","Seconds before ORP engages.", IniFileKind.GameUserSettings,"ServerSettings","PreventOfflinePvPInterval",SettingType.Float,"900"));
            // The key AllowAnyoneBabyImprintCuddle is added again under "Breeding". Since the
            // categories differ, the two entries fall into different dedup groups and each gets
            // its own category-suffixed Id.
            A(B("General","Miscellaneous","Allow Anyone Baby Imprint","Anyone can imprint babies.", IniFileKind.GameUserSettings,"ServerSettings","AllowAnyoneBabyImprintCuddle",SettingType.Bool,"False"));
            A(B("General","Miscellaneous","Disable PvE Gamma","Disable gamma in PvE.", IniFileKind.GameUserSettings,"ServerSettings","DisablePvEGamma",SettingType.Bool,"False"));
            A(B("General","Miscellaneous","Enable PvP Gamma","Allow gamma in PvP.", IniFileKind.GameUserSettings,"ServerSettings","EnablePvPGamma",SettingType.Bool,"False"));
            A(B("General","Miscellaneous","Max Tamed Dinos","Tribe tamed dino limit.", IniFileKind.GameUserSettings,"ServerSettings","MaxTamedDinos",SettingType.Int,"5000"));
            // Int defaults such as "0" are stored as text like every other default. The
            // description text carries any special meaning of a value; the code does not enforce
            // it.
            A(B("General","Miscellaneous","Personal Tamed Dinos","Personal tames limit (ASA).", IniFileKind.GameUserSettings,"ServerSettings","PersonalTamedDinos",SettingType.Int,"0"));
            A(B("General","Miscellaneous","Difficulty Offset","Difficulty offset (affects wild levels).", IniFileKind.GameUserSettings,"ServerSettings","DifficultyOffset",SettingType.Float,"1"));
            A(B("General","Miscellaneous","Override Official Difficulty","Override official difficulty value.", IniFileKind.GameUserSettings,"ServerSettings","OverrideOfficialDifficulty",SettingType.Float,"5"));
            A(B("General","Miscellaneous","The Max Structures In Range","Max structures in range.", IniFileKind.GameUserSettings,"ServerSettings","TheMaxStructuresInRange",SettingType.Int,"10500"));
            A(B("General","Miscellaneous","New Max Structures In Range","New max structures in range.", IniFileKind.GameUserSettings,"ServerSettings","NewMaxStructuresInRange",SettingType.Int,"6000"));

            // General / Loot
            A(B("General","Loot","Supply Crate Loot Quality","Values greater than one increase loot crate quality.", IniFileKind.GameUserSettings,"ServerSettings","SupplyCrateLootQualityMultiplier",SettingType.Float,"1"));
            A(B("General","Loot","Fishing Loot Quality","Fishing loot quality multiplier.", IniFileKind.GameUserSettings,"ServerSettings","FishingLootQualityMultiplier",SettingType.Float,"1"));

            // DINOS
            A(B("Dinos General and Taming","Wild","Dino Count Multiplier","Wild dino density multiplier.", IniFileKind.GameUserSettings,"ServerSettings","DinoCountMultiplier",SettingType.Float,"1"));
            // The "Wild" and "Tamed" section headers only group entries within a category and play
            // no part in Ids or deduplication.
            A(B("Dinos General and Taming","Wild","Dino Resistance Multiplier (Wild)","Wild dino resistance.", IniFileKind.GameUserSettings,"ServerSettings","DinoResistanceMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Wild","Dino Damage Multiplier (Wild)","Wild dino damage.", IniFileKind.GameUserSettings,"ServerSettings","DinoDamageMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Tamed","Tamed Dino Resistance","Tamed dino resistance multiplier.", IniFileKind.GameUserSettings,"ServerSettings","TamedDinoResistanceMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Tamed","Tamed Dino Damage","Tamed dino damage multiplier.", IniFileKind.GameUserSettings,"ServerSettings","TamedDinoDamageMultiplier",SettingType.Float,"1"));
            // This duplicates the Main entry's key and section. Separate Ids for the two come only
            // from the category suffix added after all entries are built.
            A(B("Dinos General and Taming","Taming","Taming Speed Multiplier","How fast taming progresses.", IniFileKind.GameUserSettings,"ServerSettings","TamingSpeedMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Taming","Dino Harvesting Damage","Damage dinos deal to harvestables.", IniFileKind.GameUserSettings,"ServerSettings","DinoHarvestingDamageMultiplier",SettingType.Float,"3.2"));
            A(B("Dinos General and Taming","Taming","Player Harvesting Damage","Damage players deal to harvestables.", IniFileKind.GameUserSettings,"ServerSettings","PlayerHarvestingDamageMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Taming","Kill XP Multiplier","XP from kills.", IniFileKind.GameUserSettings,"ServerSettings","KillXPMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Taming","Harvest XP Multiplier","XP from harvesting.", IniFileKind.GameUserSettings,"ServerSettings","HarvestXPMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Taming","Craft XP Multiplier","XP from crafting.", IniFileKind.GameUserSettings,"ServerSettings","CraftXPMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Taming","Generic XP Multiplier","Generic XP multiplier.", IniFileKind.GameUserSettings,"ServerSettings","GenericXPMultiplier",SettingType.Float,"1"));
            A(B("Dinos General and Taming","Taming","Special XP Multiplier","Special XP multiplier.", IniFileKind.GameUserSettings,"ServerSettings","SpecialXPMultiplier",SettingType.Float,"1"));
            // Labels and descriptions are free text for display and do not feed into the Id.
            A(B("Dinos General and Taming","Behavior","Allow Raid Dino Feeding","Allow feeding raid dinos (Titanosaur) so they stay tamed.", IniFileKind.GameUserSettings,"ServerSettings","AllowRaidDinoFeeding",SettingType.Bool,"False"));
            A(B("Dinos General and Taming","Behavior","Force Can Ride Fliers","Allow riding flyers on maps that disable them.", IniFileKind.GameUserSettings,"ServerSettings","bForceCanRideFliers",SettingType.Bool,"False"));
            A(B("Dinos General and Taming","Behavior","Disable Dino Decay PvE","Disable dino decay on PvE.", IniFileKind.GameUserSettings,"ServerSettings","DisableDinoDecayPvE",SettingType.Bool,"False"));
            A(B("Dinos General and Taming","Behavior","PvE Dino Decay Period Multiplier","Multiplier for PvE dino decay period.", IniFileKind.GameUserSettings,"ServerSettings","PvEDinoDecayPeriodMultiplier",SettingType.Float,"1"));
            // AutoDestroyOldStructuresMultiplier is also added under "Decay and Spoil" with a
            // different label. Both copies keep default "0" and are kept apart by category.
            A(B("Dinos General and Taming","Behavior","Auto Destroy Old Structures Multiplier","Auto-destroy old structures multiplier.", IniFileKind.GameUserSettings,"ServerSettings","AutoDestroyOldStructuresMultiplier",SettingType.Float,"0"));

            // RATES
            A(B("Rates","XP","XP Multiplier","Global XP multiplier.", IniFileKind.GameUserSettings,"ServerSettings","XPMultiplier",SettingType.Float,"1"));
            A(B("Rates","Harvest","Harvest Amount Multiplier","Resource yield multiplier.", IniFileKind.GameUserSettings,"ServerSettings","HarvestAmountMultiplier",SettingType.Float,"1"));
            // Rates entries from here on target GameIni. Several of them, such as
            // MatingIntervalMultiplier and EggHatchSpeedMultiplier, are repeated under "Breeding"
            // with the same section and differently worded labels.
            A(B("Rates","Harvest","Crop Growth Speed","Crop growth speed multiplier.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","CropGrowthSpeedMultiplier",SettingType.Float,"1"));
            A(B("Rates","Harvest","Crop Decay Speed","Crop decay speed multiplier.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","CropDecaySpeedMultiplier",SettingType.Float,"1"));
            A(B("Rates","Mating","Mating Interval","Mating interval multiplier (lower = more often).", IniFileKind.GameIni,"/script/shootergame.shootergamemode","MatingIntervalMultiplier",SettingType.Float,"1"));
            A(B("Rates","Mating","Egg Hatch Speed","Egg hatch speed multiplier.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","EggHatchSpeedMultiplier",SettingType.Float,"1"));
            A(B("Rates","Mating","Baby Mature Speed","Baby mature speed multiplier.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","BabyMatureSpeedMultiplier",SettingType.Float,"1"));
            A(B("Rates","Mating","Baby Food Consumption","Baby food consumption multiplier.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","BabyFoodConsumptionSpeedMultiplier",SettingType.Float,"1"));
            A(B("Rates","Mating","Baby Cuddle Interval","Imprint cuddle interval multiplier.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","BabyCuddleIntervalMultiplier",SettingType.Float,"1"));
            A(B("Rates","Mating","Baby Cuddle Grace Period","Imprint grace period multiplier.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","BabyCuddleGracePeriodMultiplier",SettingType.Float,"1"));
            A(B("Rates","Mating","Baby Cuddle Lose Imprint Quality","How fast imprint quality decays.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","BabyCuddleLoseImprintQualitySpeedMultiplier",SettingType.Float,"1"));
            A(B("Rates","Mating","Baby Imprint Amount","Imprint amount multiplier.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","BabyImprintAmountMultiplier",SettingType.Float,"1"));

            // BREEDING
            A(B("Breeding","Breeding","Mating Interval Multiplier","Time between mating (lower = faster).", IniFileKind.GameIni,"/script/shootergame.shootergamemode","MatingIntervalMultiplier",SettingType.Float,"1"));
            // This shares key and section with the "Rates" Egg Hatch Speed entry. The Ids differ
            // only in their final "@Breeding" or "@Rates" part.
            A(B("Breeding","Breeding","Egg Hatch Speed Multiplier","Egg incubation speed.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","EggHatchSpeedMultiplier",SettingType.Float,"1"));
            A(B("Breeding","Breeding","Baby Mature Speed Multiplier","Baby growth speed.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","BabyMatureSpeedMultiplier",SettingType.Float,"1"));
            A(B("Breeding","Breeding","Lay Egg Interval Multiplier","Wild lay egg interval.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","LayEggIntervalMultiplier",SettingType.Float,"1"));
            A(B("Breeding","Breeding","Baby Imprinting Stat Scale","How much imprint affects stats.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","BabyImprintingStatScaleMultiplier",SettingType.Float,"1"));
            // This is the second entry for this key, after the one under "General". Which entry a
            // caller edits depends on the category it browses through ForCategory.
            A(B("Breeding","Breeding","Allow Anyone Baby Imprint Cuddle","Any tribe member can imprint.", IniFileKind.GameUserSettings,"ServerSettings","AllowAnyoneBabyImprintCuddle",SettingType.Bool,"False"));
            A(B("Breeding","Breeding","Disable Imprint Dino Buff","Disable imprint combat buff.", IniFileKind.GameUserSettings,"ServerSettings","DisableImprintDinoBuff",SettingType.Bool,"False"));

            // STAT MULTIPLIERS
            A(B("Stat Multipliers","Player","Player Damage","Player damage multiplier.", IniFileKind.GameUserSettings,"ServerSettings","PlayerDamageMultiplier",SettingType.Float,"1"));
            A(B("Stat Multipliers","Player","Player Resistance","Player resistance multiplier.", IniFileKind.GameUserSettings,"ServerSettings","PlayerResistanceMultiplier",SettingType.Float,"1"));
            A(B("Stat Multipliers","Structure","Structure Damage","Structure damage multiplier.", IniFileKind.GameUserSettings,"ServerSettings","StructureDamageMultiplier",SettingType.Float,"1"));
            A(B("Stat Multipliers","Structure","Structure Resistance","Structure resistance multiplier.", IniFileKind.GameUserSettings,"ServerSettings","StructureResistanceMultiplier",SettingType.Float,"1"));
            // A Float default of "180" kept as text, just like the multiplier defaults.
            A(B("Stat Multipliers","Structure","Structure Damage Repair Cooldown","Seconds after damage before a structure can be repaired.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","StructureDamageRepairCooldown",SettingType.Float,"180"));
            A(B("Stat Multipliers","PvP","PvP Structure Decay","Enable PvP structure decay.", IniFileKind.GameUserSettings,"ServerSettings","PvPStructureDecay",SettingType.Bool,"False"));
            // The key PvEStructureDecayPeriodMultiplier is added again under "Decay and Spoil".
            // Both entries share key and section, so their Ids differ only by category.
            A(B("Stat Multipliers","PvP","PvE Allow Structure Decay","Allow structure decay on PvE.", IniFileKind.GameUserSettings,"ServerSettings","PvEStructureDecayPeriodMultiplier",SettingType.Float,"1"));

            // DAY AND NIGHT
            A(B("Day and Night Cycle","Time","Day Cycle Speed","Overall day/night cycle speed.", IniFileKind.GameUserSettings,"ServerSettings","DayCycleSpeedScale",SettingType.Float,"1"));
            // All three day/night entries live in the same GameUserSettings section and differ
            // only by key.
            A(B("Day and Night Cycle","Time","Day Time Speed","Daytime speed scale.", IniFileKind.GameUserSettings,"ServerSettings","DayTimeSpeedScale",SettingType.Float,"1"));
            A(B("Day and Night Cycle","Time","Night Time Speed","Nighttime speed scale.", IniFileKind.GameUserSettings,"ServerSettings","NightTimeSpeedScale",SettingType.Float,"1"));

            // DECAY AND SPOIL
            A(B("Decay and Spoil","Spoil","Global Spoiling Time","Item spoiling time multiplier.", IniFileKind.GameUserSettings,"ServerSettings","GlobalSpoilingTimeMultiplier",SettingType.Float,"1"));
            A(B("Decay and Spoil","Spoil","Global Item Decomposition Time","Item decomposition time multiplier.", IniFileKind.GameUserSettings,"ServerSettings","GlobalItemDecompositionTimeMultiplier",SettingType.Float,"1"));
            A(B("Decay and Spoil","Spoil","Global Corpse Decomposition Time","Corpse decomposition time multiplier.", IniFileKind.GameUserSettings,"ServerSettings","GlobalCorpseDecompositionTimeMultiplier",SettingType.Float,"1"));
            A(B("Decay and Spoil","Decay","PvE Structure Decay Period Multiplier","PvE structure decay period multiplier.", IniFileKind.GameUserSettings,"ServerSettings","PvEStructureDecayPeriodMultiplier",SettingType.Float,"1"));
            A(B("Decay and Spoil","Decay","Disable Structure Decay PvE","Disable structure decay on PvE.", IniFileKind.GameUserSettings,"ServerSettings","DisableStructureDecayPvE",SettingType.Bool,"False"));
            // This repeats the "Dinos General and Taming" key AutoDestroyOldStructuresMultiplier
            // under another label, and is kept separate by its category.
            A(B("Decay and Spoil","Decay","Auto Destroy Structures","Auto-destroy decaying structures.", IniFileKind.GameUserSettings,"ServerSettings","AutoDestroyOldStructuresMultiplier",SettingType.Float,"0"));
            A(B("Decay and Spoil","Decay","Force All Structure Decay","Force structure decay timers.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","ForceAllStructureDescent",SettingType.Bool,"False"));
            // Last entry added, so it ends the list's insertion order and is the last entry
            // ForCategory returns for "Decay and Spoil".
            A(B("Decay and Spoil","Decay","Use Tame Limit For Structures Only","Tame limit counts only rafts and platform saddles with structures.", IniFileKind.GameIni,"/script/shootergame.shootergamemode","bUseTameLimitForStructuresOnly",SettingType.Bool,"False"));

            // Dedup IDs: entries sharing category, key and section get a numbered suffix plus the category.
            var dupGroups = L.GroupBy(x => x.Category + "|" + x.Key + "|" + x.IniSection)
                             .Where(g => g.Count() > 1);
            // GroupBy keeps groups and their members in first-seen list order, so numbering
            // follows the order of the A calls. dupGroups is lazy and is evaluated once here.
            // Changing Id inside the loop does not affect grouping, because the grouping key uses
            // Category, Key and IniSection only.
            foreach (var grp in dupGroups)
            {
                // The counter restarts for each group, so numbering is 1-based and local to one
                // group.
                int n = 0;
                foreach (var k in grp)
                {
                    // For example, two entries in one category "C" with key "K" and section "S"
                    // become "K@S#1@C" and "K@S#2@C". The "#" marks them as already renamed for
                    // the loop below.
                    k.Id = k.Key + "@" + k.IniSection + "#" + (++n) + "@" + k.Category;
                }
            }
            // All remaining IDs get the category appended so the same key in different categories stays distinct.
            foreach (var k in L)
            {
                // The "#" test separates entries renamed above from those still carrying their
                // placeholder. It relies on "#" appearing only from the dedup step, and none of
                // the keys or sections above contain one.
                if (!k.Id.Contains("#"))
                    k.Id = k.Key + "@" + k.IniSection + "@" + k.Category;
            }
            // Every Id now ends in "@" plus the category, so the same key under different
            // categories never shares an Id.
            return L;
        }
    }
}
