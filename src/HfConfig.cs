/*
 * Declares the mod's settings as static ConfigEntry fields and binds each one to a section and key
 * of a BepInEx ConfigFile in Bind, which has to run before any field's Value is read. Most entries
 * pass a ConfigDescription with an allowed range, or null for none, and a fresh attribute object
 * from AdminOnly. RecruitmentCost turns the Coins and CostMultipliers values into the price of the
 * next resident, reparsing the multiplier text only when it differs from what was parsed last
 * time.
 */
using System;
using BepInEx.Configuration;

namespace Hearthfolk;

/// <summary>
/// Every gameplay value is marked IsAdminOnly, so that only an admin can change how the
/// settlements simulate work.
///
/// What is left out, deliberately, is what no other client can observe: DebugLog, which
/// only writes to the local BepInEx console, and UiScale and Language, which only affect
/// the panels and texts on this screen.
/// </summary>
internal static class HfConfig
{
    /// <summary>
    /// null! only silences nullable warnings: every field is null until Bind assigns it, so code
    /// that runs earlier must cope with null, as RecruitmentCost does with its ?. reads.
    /// </summary>
    internal static ConfigEntry<int> RecruitCoins = null!;
    internal static ConfigEntry<string> RecruitCostMultipliers = null!;
    internal static ConfigEntry<string> SettlerNamePool = null!;
    internal static ConfigEntry<float> WorkRadius = null!;
    internal static ConfigEntry<float> BannerRadius = null!;
    internal static ConfigEntry<float> BannerMaxRange = null!;
    internal static ConfigEntry<float> LumberjackHearthClearance = null!;
    internal static ConfigEntry<int> DepositThreshold = null!;
    internal static ConfigEntry<bool> RequireBed = null!;
    internal static ConfigEntry<bool> NightRest = null!;
    internal static ConfigEntry<float> ChopDamage = null!;
    internal static ConfigEntry<float> PickDamage = null!;
    internal static ConfigEntry<float> SettlerHealth = null!;
    internal static ConfigEntry<float> VisualScale = null!;
    internal static ConfigEntry<int> RespawnMinutes = null!;
    internal static ConfigEntry<float> HealthRegen = null!;
    internal static ConfigEntry<int> MealMinutes = null!;
    internal static ConfigEntry<int> DesertionDays = null!;
    internal static ConfigEntry<bool> EnableDesertion = null!;
    internal static ConfigEntry<bool> EnableSocialRest = null!;
    internal static ConfigEntry<int> SocialChancePercent = null!;
    internal static ConfigEntry<int> SocialDurationSeconds = null!;
    internal static ConfigEntry<int> SocialHappinessBonus = null!;
    internal static ConfigEntry<float> RehomeRadius = null!;
    internal static ConfigEntry<SettlementAccessMode> SharedAccess = null!;
    internal static ConfigEntry<float> StorageReach = null!;
    internal static ConfigEntry<float> StorageVerticalReach = null!;
    /// <summary>Maximum distance between a hearth and one of its patrol points.</summary>
    internal static ConfigEntry<float> PatrolPointRadius = null!;
    /// <summary>How many arrows an armed resident keeps with it. 0 switches the restock off, leaving bows to whatever the player hands over.</summary>
    internal static ConfigEntry<int> ArrowSupply = null!;
    /// <summary>What a resident with no weapon mode of its own reaches for. Off means the nearest blade.</summary>
    internal static ConfigEntry<bool> PreferRangedWeapons = null!;
    internal static ConfigEntry<float> FarmRadius = null!;
    internal static ConfigEntry<float> FarmMarkerMaxRange = null!;
    internal static ConfigEntry<int> FarmSeedReserve = null!;
    internal static ConfigEntry<float> UiScale = null!;
    internal static ConfigEntry<HearthfolkLanguage> Language = null!;
    internal static ConfigEntry<bool> DebugLog = null!;

    internal static void Bind(ConfigFile config)
    {
        // A bare string description carries no range and no attribute object.
        DebugLog = config.Bind("Debug", "VerboseLog", false,
            "Log settler work decisions (tree search, chopping) to the BepInEx console. Local only.");

        // Coins has no range, so any int is accepted; RecruitmentCost treats a negative value as
        // 0.
        RecruitCoins = config.Bind("Recruitment", "Coins", 10,
            new ConfigDescription(
                "Base coin cost used by Recruitment.CostMultipliers.",
                null, AdminOnly()));
        // The text is not validated here; ParseRecruitMultipliers drops anything that is not a
        // non-negative integer when a cost is first computed with it.
        RecruitCostMultipliers = config.Bind("Recruitment", "CostMultipliers", "1, 5, 10, 30, 70, 100",
            new ConfigDescription(
                "Comma- or semicolon-separated multipliers applied to Coins for the first, second and later residents in each settlement. The last value repeats after the list ends. With Coins=10, the default costs are 10, 50, 100, 300, 700 and then 1000. Existing worlds seed their recruitment count from the residents they already have, including unloaded and respawning residents. Set this to 1 to keep a fixed recruitment cost.",
                null, AdminOnly()));
        // The default holds twelve comma-separated names; the text is stored as written and is not
        // split here.
        SettlerNamePool = config.Bind("Recruitment", "NamePool",
            "Astrid, Birger, Eira, Freydis, Gorm, Hakon, Ingrid, Kari, Leif, Runa, Sigrid, Torsten",
            new ConfigDescription(
                "Comma- or semicolon-separated names used for newly recruited settlers. When the list is exhausted a numeric suffix keeps every generated name unique.",
                null, AdminOnly()));
        // With an AcceptableValueRange, BepInEx clamps the stored value into the range, so
        // WorkRadius = 200 in the file is read as 120.
        WorkRadius = config.Bind("Work", "WorkRadius", 30f,
            new ConfigDescription("Work radius around the Exiles' Hearth itself.", new AcceptableValueRange<float>(8f, 120f), AdminOnly()));
        BannerRadius = config.Bind("Work", "BannerRadius", 100f,
            new ConfigDescription("Work radius around each placed work banner.", new AcceptableValueRange<float>(5f, 400f), AdminOnly()));
        BannerMaxRange = config.Bind("Work", "BannerMaxRange", 200f,
            new ConfigDescription("A work banner only counts if it is within this distance of the settler's hearth.", new AcceptableValueRange<float>(20f, 400f), AdminOnly()));
        // The range starts at 0 so the exclusion can be switched off; the other Work radii all
        // have positive minimums.
        LumberjackHearthClearance = config.Bind("Work", "LumberjackHearthClearance", 15f,
            new ConfigDescription("Minimum horizontal distance from the Exiles' Hearth at which Lumberjacks may plant a tree. This keeps saplings out of the settlement's central house. Set to 0 to disable the exclusion.", new AcceptableValueRange<float>(0f, 60f), AdminOnly()));
        DepositThreshold = config.Bind("Work", "DepositThreshold", 20,
            new ConfigDescription("A settler hauls its load to the assigned chest once it carries at least this many resources.", new AcceptableValueRange<int>(1, 100), AdminOnly()));
        // RehomeRadius goes under the Settlement section beside SharedAccess, not under Work, even
        // though it is bound among the Work entries.
        RehomeRadius = config.Bind("Settlement", "RehomeRadius", 24f,
            new ConfigDescription("How far a rebuilt Exiles' Hearth may be from the old one and still adopt its residents. A settlement whose hearth is destroyed keeps its residents; they join the first hearth raised within this distance of where they used to live. 0 disables adoption, which restores the old behaviour where moving the hearth more than a few metres created a separate settlement.", new AcceptableValueRange<float>(0f, 128f), AdminOnly()));

        // Who is allowed to manage somebody else's settlement.
        SharedAccess = config.Bind("Settlement", "SharedAccess", SettlementAccessMode.OwnerOnly,
            new ConfigDescription(
                "Who may manage a settlement besides the player who raised its hearth: open the hearth panel, change roles, hand out work, open a resident's inventory. OwnerOnly keeps a settlement private to its founder. WardPermitted shares it with everyone an active ward covering the hearth lists as permitted, which is how the rest of Valheim shares a base. Everyone shares it with any player who can walk up to the hearth. The founder always keeps access, and residents recruited at a shared hearth join that settlement rather than the recruiter's.",
                null, AdminOnly()));
        StorageReach = config.Bind("Work", "StorageReach", 3.2f,
            new ConfigDescription("How far a settler can reach horizontally to use a chest. The player's own interaction range is 5.", new AcceptableValueRange<float>(2f, 6f), AdminOnly()));
        StorageVerticalReach = config.Bind("Work", "StorageVerticalReach", 3f,
            new ConfigDescription("How far above or below its own eye level a settler can reach a chest. Chests stacked on top of each other need this to be at least the height of the stack.", new AcceptableValueRange<float>(1f, 6f), AdminOnly()));
        // Boolean entries pass null for the acceptable values, since a range has no meaning for
        // true and false.
        RequireBed = config.Bind("Settler", "RequireBed", true,
            new ConfigDescription("Settlers refuse to work until they claim a free, roofed bed near the hearth.", null, AdminOnly()));
        NightRest = config.Bind("Settler", "NightRest", true,
            new ConfigDescription("Workers stop at night and rest at their bed until morning (guards keep watch).", null, AdminOnly()));
        // The key differs from the field name: ChopDamage is stored as LumberjackChopDamage and
        // PickDamage as MinerPickDamage. Changing a key makes BepInEx bind a new entry at its
        // default, leaving the old value unused in the file.
        ChopDamage = config.Bind("Work", "LumberjackChopDamage", 20f,
            new ConfigDescription("Fallback chop damage applied to a tree only when the real swing does not connect.", new AcceptableValueRange<float>(1f, 200f), AdminOnly()));
        PickDamage = config.Bind("Work", "MinerPickDamage", 20f,
            new ConfigDescription("Fallback pickaxe damage applied to a rock only when the real swing does not connect.", new AcceptableValueRange<float>(1f, 200f), AdminOnly()));

        SettlerHealth = config.Bind("Settler", "Health", 100f,
            new ConfigDescription("Base max health of a settler.", new AcceptableValueRange<float>(10f, 1000f), AdminOnly()));
        // The 0.75 to 1.3 range is the narrowest of the Settler values.
        VisualScale = config.Bind("Settler", "VisualScale", 1f,
            new ConfigDescription("Visual size of every resident. This scales the visible body and equipment only; collision, interaction reach, physics and pathfinding stay at their normal size. Hearthfolk also removes vanilla enemy/world size multipliers from residents before applying this value.", new AcceptableValueRange<float>(0.75f, 1.3f), AdminOnly()));
        RespawnMinutes = config.Bind("Settler", "RespawnMinutes", 5,
            new ConfigDescription("Minutes before a dead settler respawns at its Exiles' Hearth. Equipment is retained; gathered cargo remains in a tombstone.", new AcceptableValueRange<int>(1, 120), AdminOnly()));
        // The only numeric Settler value whose range reaches 0.
        HealthRegen = config.Bind("Settler", "HealthRegen", 3f,
            new ConfigDescription("Health a resident recovers per minute while out of danger. It stops during an alert, while a resident has a hostile target and for a few seconds after any hit, so it never heals anyone mid-fight. Residents also wake at full health after a night's sleep, and Followers eat their own food when hurt; 0 disables passive regeneration and leaves those two as the only way to heal.", new AcceptableValueRange<float>(0f, 60f), AdminOnly()));
        MealMinutes = config.Bind("Needs", "MealMinutes", 2,
            new ConfigDescription("Minutes spent eating dinner or breakfast after food has been collected.", new AcceptableValueRange<int>(1, 5), AdminOnly()));
        EnableDesertion = config.Bind("Needs", "EnableDesertion", true,
            new ConfigDescription("Miserable settlers eventually leave and leave their inventory at the hearth.", null, AdminOnly()));
        DesertionDays = config.Bind("Needs", "DesertionDays", 3,
            new ConfigDescription("Consecutive simulated miserable days before a settler leaves.", new AcceptableValueRange<int>(1, 10), AdminOnly()));
        EnableSocialRest = config.Bind("Needs", "EnableSocialRest", true,
            new ConfigDescription("Idle residents may form seated or standing conversation groups.", null, AdminOnly()));
        // A whole percentage, bounded to 0 to 100 by its range.
        SocialChancePercent = config.Bind("Needs", "SocialChancePercent", 65,
            new ConfigDescription("Chance that an available resident joins a social rest group.", new AcceptableValueRange<int>(0, 100), AdminOnly()));
        SocialDurationSeconds = config.Bind("Needs", "SocialDurationSeconds", 90,
            new ConfigDescription("Approximate duration of an idle conversation.", new AcceptableValueRange<int>(30, 300), AdminOnly()));
        SocialHappinessBonus = config.Bind("Needs", "SocialHappinessBonus", 4,
            new ConfigDescription("Daily happiness gained after completing a conversation.", new AcceptableValueRange<int>(0, 20), AdminOnly()));

        PatrolPointRadius = config.Bind("Guards", "PatrolPointRadius", 60f,
            new ConfigDescription("Maximum distance between an Exiles' Hearth and one of its patrol points.", new AcceptableValueRange<float>(10f, 150f), AdminOnly()));
        // Its range of 0 to 200 includes 0, the off value.
        ArrowSupply = config.Bind("Guards", "ArrowSupply", 30,
            new ConfigDescription("Arrows an armed resident keeps with it. A settler holding a bow restocks from the settlement intake storage up to this amount; 0 disables the restock and bows are then only used when the player hands the arrows over personally.", new AcceptableValueRange<int>(0, 200), AdminOnly()));
        // A plain bool with no range; the per-resident choice it yields to is not stored here.
        PreferRangedWeapons = config.Bind("Guards", "PreferRangedWeapons", false,
            new ConfigDescription("What a resident reaches for when it has never been given a weapon mode of its own: off, the nearest blade; on, the bow. Each resident can be set individually on its card in the settlement panel, and that choice always wins over this one. The mode worth knowing about is 'bow, then blade', which opens at range and switches once something has closed — an archer that holds its ground ends up loosing arrows at a metre, where they hit nothing at all.", null, AdminOnly()));
        // FarmRadius is measured around each marker and FarmMarkerMaxRange between marker and
        // hearth, hence bounds of 3 to 20 against 20 to 300.
        FarmRadius = config.Bind("Farming", "FarmRadius", 8f,
            new ConfigDescription("Planting and harvesting radius around each Farm Marker.", new AcceptableValueRange<float>(3f, 20f), AdminOnly()));
        FarmMarkerMaxRange = config.Bind("Farming", "FarmMarkerMaxRange", 120f,
            new ConfigDescription("Maximum distance between a Farm Marker and its Exiles' Hearth.", new AcceptableValueRange<float>(20f, 300f), AdminOnly()));
        // Stored under the key SeedReserve, not FarmSeedReserve; 0 lies within range.
        FarmSeedReserve = config.Bind("Farming", "SeedReserve", 3,
            new ConfigDescription("Planting resources kept in storage during normal planting. A farmer may consume one harvested product when needed to restart reciprocal seed production.", new AcceptableValueRange<int>(0, 50), AdminOnly()));
        // This ConfigDescription passes a range but no tags, so UiScale gets no attribute object
        // and no admin flag.
        UiScale = config.Bind("Interface", "UiScale", 1f,
            new ConfigDescription(
                "Size of the Hearthfolk panels and of their text. Raise it on a high resolution screen, where Valheim's own UI scale cannot help because these panels are not part of the game's UI. Local to this client and never synchronised.",
                new AcceptableValueRange<float>(0.75f, 2.5f)));
        // Neither a range nor tags: only the description is passed, and Auto is the default.
        Language = config.Bind("Interface", "Language", HearthfolkLanguage.Auto,
            new ConfigDescription(
                "Language of the Hearthfolk texts: panels, statuses, pieces and messages. Auto follows the language selected in Valheim. This setting affects Hearthfolk alone, never the rest of the game, and is local to this client."));
    }

    /// <summary>
    /// A new attribute object per call, so no two entries share one instance that a change to one
    /// would alter.
    /// </summary>
    private static ConfigurationManagerAttributes AdminOnly()
    {
        return new ConfigurationManagerAttributes { IsAdminOnly = true };
    }

    /// <summary>
    /// Starts null; raw is never null below, so the first call always parses.
    /// </summary>
    private static string? _cachedRecruitMultipliers;

    /// <summary>
    /// { 1 } is the result before any parse and the same fallback ParseRecruitMultipliers returns
    /// for empty input.
    /// </summary>
    private static int[] _parsedRecruitMultipliers = { 1 };

    internal static int RecruitmentCost(int existingResidents)
    {
        // When Bind has not run the entry is null and the text falls back to "1"; a null Value
        // falls back the same way.
        var raw = RecruitCostMultipliers?.Value ?? "1";
        // An ordinal comparison with the last parsed text means a runtime edit to the setting
        // takes effect on the next call, with no reparse while it is unchanged.
        if (!string.Equals(raw, _cachedRecruitMultipliers, StringComparison.Ordinal))
        {
            _cachedRecruitMultipliers = raw;
            _parsedRecruitMultipliers = ParseRecruitMultipliers(raw);
        }

        // Clamping the index makes the last multiplier repeat and a negative count use the first.
        // Example with the default list and Coins 10: 2 existing residents give index 2, 10 × 10 =
        // 100; 9 give index 5, 10 × 100 = 1000.
        var index = Math.Max(0, Math.Min(existingResidents, _parsedRecruitMultipliers.Length - 1));
        var multiplier = (long)_parsedRecruitMultipliers[index];
        // Both factors are widened to long so the product cannot overflow, e.g. Coins 1,000,000 ×
        // 5000 = 5,000,000,000, which the next line caps at int.MaxValue.
        var cost = (long)Math.Max(0, RecruitCoins?.Value ?? 10) * multiplier;
        return cost >= int.MaxValue ? int.MaxValue : (int)cost;
    }

    private static int[] ParseRecruitMultipliers(string raw)
    {
        var values = new System.Collections.Generic.List<int>();
        // Spaces, tabs and line breaks also separate values, and empty pieces from doubled
        // separators are removed, so "1;;5" and "1 5" both give [1, 5].
        foreach (var segment in (raw ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Non-numeric, out-of-range and negative pieces are skipped rather than failing the
            // whole list: "1, x, -2, 5" gives [1, 5]. A 0 is kept and makes that recruitment free.
            if (!int.TryParse(segment, out var value) || value < 0)
            {
                continue;
            }

            values.Add(value);
            // At most 64 multipliers are kept; anything after the 64th is ignored.
            if (values.Count >= 64)
            {
                break;
            }
        }

        // Empty or wholly invalid text falls back to { 1 }, so every resident then costs Coins.
        return values.Count > 0 ? values.ToArray() : new[] { 1 };
    }
}

/// <summary>
/// Carries the IsAdminOnly flag that the configuration manager reads by reflection.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Nullable, so an instance that never sets it leaves it null; AdminOnly always sets true.
    /// </summary>
    public bool? IsAdminOnly;
}
