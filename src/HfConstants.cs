/*
 * Holds the mod's shared vocabulary: enums for settler roles, targetable resource and creature
 * families, work and weapon modes, settlement access, place types and appearance fields, plus one
 * static class of string constants for the plugin identity, prefab names, ZDO keys and RPC names.
 * The enums carry no logic. Members without explicit values are numbered from 0 in declaration
 * order, so reordering them changes the integers any stored or sent copy holds. The strings act
 * purely as exact-match keys, so a value written under one string can only be read back through
 * that same string.
 */
using System;

namespace Hearthfolk;

/// <summary>
/// Role values are stored as integers under ZdoRole and sent through RpcSetRole, so append
/// new roles at the end. Reordering or inserting would reassign saved and replicated settlers.
/// </summary>
internal enum SettlerRole
{
    /// <summary>
    /// Idle is 0, which is also default(SettlerRole), so a role read from a missing or zeroed
    /// integer comes back as Idle; Hunter ends the list at 9.
    /// </summary>
    Idle,
    Lumberjack,
    Guard,
    Caretaker,
    Miner,
    Follower,
    Farmer,
    Cook,
    Forager,
    Hunter
}

/// <summary>
/// Bits 0 through 27 each name one target family, in four groups of eight, seven, five and eight; a
/// selection is their bitwise OR, for example Beech | Fir | Copper is 1 + 2 + 512 = 515. The next
/// free bit for a new family is 1 &lt;&lt; 28.
/// </summary>
[Flags]
internal enum SettlerFlags
{
    /// <summary>
    /// x.HasFlag(None) is true for every x, so test for an empty selection by comparing with None
    /// directly.
    /// </summary>
    None = 0,

    // Tree families.
    Beech = 1 << 0,
    Fir = 1 << 1,
    Pine = 1 << 2,
    Birch = 1 << 3,
    Oak = 1 << 4,
    Swamp = 1 << 5,
    Yggdrasil = 1 << 6,
    AshTree = 1 << 7,

    // Rocks and ores.
    Stone = 1 << 8,
    Copper = 1 << 9,
    Tin = 1 << 10,
    Silver = 1 << 11,
    Obsidian = 1 << 12,
    Iron = 1 << 13,
    Flametal = 1 << 14,

    // Forageables.
    Berries = 1 << 15,
    Mushrooms = 1 << 16,
    Herbs = 1 << 17,
    WildSeeds = 1 << 18,
    Sundries = 1 << 19,

    // Creatures.
    Boar = 1 << 20,
    Deer = 1 << 21,
    Fowl = 1 << 22,
    Neck = 1 << 23,
    Hare = 1 << 24,
    Wolf = 1 << 25,
    Lox = 1 << 26,
    Asksvin = 1 << 27,

    /// <summary>
    /// -1 sets all 32 bits, including the unnamed bits 28 to 31, so it already covers any family
    /// added later. It is not equal to the OR of the named members (268435455), so an equality test
    /// against All matches only a stored -1.
    /// </summary>
    All = -1
}

// A Lumberjack-settler's work mode: cut trees, or plant seeds.
internal enum LumberjackWorkMode
{
    /// <summary>
    /// CutTrees is 0, so it is the mode any unset or zeroed integer maps to.
    /// </summary>
    CutTrees,
    PlantSeeds
}

/// <summary>
/// Bit values here do not follow SettlerRole numbers: Miner is 2 here but role 4, Farmer 4 versus
/// 6, Hunter 16 versus 9. Only Lumberjack (1) and Forager (8) happen to coincide, so converting
/// between the two enums needs an explicit mapping, not a cast.
/// </summary>
[Flags]
internal enum IntakeRoles
{
    None = 0,
    Lumberjack = 1 << 0,
    Miner = 1 << 1,
    Farmer = 1 << 2,
    Forager = 1 << 3,
    Hunter = 1 << 4,
    /// <summary>
    /// This is the explicit OR 1 | 2 | 4 | 8 | 16 = 31, unlike SettlerFlags.All, so a new intake
    /// role must also be added here or All will leave it out.
    /// </summary>
    All = Lumberjack | Miner | Farmer | Forager | Hunter
}

/// <summary>
/// Melee = 0 and Ranged = 1 match the first two members of WeaponMode, which adds Mixed = 2; only
/// those two values carry over numerically between the enums.
/// </summary>
internal enum PreferredWeaponSlot
{
    Melee,
    Ranged
}

/// <summary>
/// OwnerOnly is 0 and therefore the default value of this enum.
/// </summary>
internal enum SettlementAccessMode
{
    OwnerOnly,
    WardPermitted,
    Everyone
}

/// <summary>
/// HomeArea is 0 and GatheringSpot is 1; each has its own prefab name and its own set of ZDO keys
/// in HfConstants.
/// </summary>
internal enum SettlementPlaceType
{
    HomeArea,
    GatheringSpot
}

/// <summary>
/// The first five members line up with the five ZdoAppearance keys for body, hair, beard, hair
/// colour and skin tone; Randomize has no stored key of its own.
/// </summary>
internal enum SettlerAppearanceField
{
    Body,
    Hair,
    Beard,
    HairColor,
    SkinTone,
    Randomize
}

internal enum WeaponMode
{
    Melee,
    Ranged,
    Mixed
}

/// <summary>
/// Every member is a compile-time const string, so each reference is replaced by its literal when
/// compiled, and the class holds no state.
/// </summary>
internal static class HfConstants
{
    internal const string PluginGuid = "evrorio.hearthfolk";
    internal const string PluginName = "Hearthfolk";
    internal const string PluginVersion = "1.3.0";

    // Prefab names.
    internal const string HearthPrefabName = "piece_hf_exiles_hearth";
    internal const string LumberBannerPrefabName = "piece_hf_lumber_banner";
    internal const string MinerBannerPrefabName = "piece_hf_miner_banner";
    internal const string ForagerBannerPrefabName = "piece_hf_forager_banner";
    internal const string HunterBannerPrefabName = "piece_hf_hunter_banner";
    internal const string LegacySawmillPrefabName   = "piece_hf_sawmill";
    internal const string LegacyMinePrefabName      = "piece_hf_mine";
    internal const string LegacyBarracksPrefabName  = "piece_hf_barracks";
    internal const string PatrolPointPrefabName = "piece_hf_patrol_point"; // guard-route waypoint
    internal const string FarmMarkerPrefabName = "piece_hf_farm_marker";   // Farmer work marker
    internal const string HomeAreaPrefabName = "piece_hf_home_area";
    internal const string GatheringSpotPrefabName = "piece_hf_gathering_spot";
    internal const string SettlerShelterPrefabName = "piece_hf_settler_shelter";
    internal const string SettlerLodgePrefabName   = "piece_hf_settler_lodge";
    internal const string SettlerPrefabName  = "hf_settler";               // the settler clone prefab
    internal const string PlayerTombstonePrefabName = "Player_tombstone";

    // Vanilla Player prefab, cloned to produce the settler body.
    internal const string SettlerBasePrefab = "Player";

    // ZDO keys (replicated per-instance state).
    internal const string ZdoOwner = "hf_owner";
    internal const string ZdoHome  = "hf_home";
    internal const string ZdoName  = "hf_name";
    internal const string ZdoIdentity = "hf_identity";
    internal const string ZdoRole  = "hf_role";
    internal const string ZdoStatus = "hf_status";
    /// <summary>
    /// Storage, intake hearth, bed and personal bed each use a parallel set of keys under one stem
    /// ending in _pos and _creator, with _prefab added for storage and both beds.
    /// </summary>
    internal const string ZdoStorage = "hf_storage";
    internal const string ZdoStoragePosition = "hf_storage_pos";
    internal const string ZdoStoragePrefab = "hf_storage_prefab";
    internal const string ZdoStorageCreator = "hf_storage_creator";
    internal const string ZdoChestSortConfigured = "hf_sort_configured";
    internal const string ZdoChestSortItems = "hf_sort_items";
    internal const string ZdoPlaceIdentity = "hf_place_identity";
    internal const string ZdoPlaceName = "hf_place_name";
    internal const string ZdoPlaceRadius = "hf_place_radius";
    /// <summary>
    /// FarmCargoTag, like SortCargoTag further down, sits among the ZDO keys but carries a Tag
    /// suffix instead of the Zdo prefix; its string still starts with hf_.
    /// </summary>
    internal const string FarmCargoTag = "hf_farm_cargo";
    internal const string ZdoIntakeHearth = "hf_intake_hearth";
    internal const string ZdoIntakeRoles = "hf_intake_roles";  // IntakeRoles bit-per-selection
    internal const string ZdoIntakeHearthPosition = "hf_intake_hearth_pos";
    internal const string ZdoIntakeHearthCreator = "hf_intake_hearth_creator";
    internal const string SortCargoTag = "hf_sort_cargo";
    internal const string ZdoBed = "hf_bed";
    internal const string ZdoBedPosition = "hf_bed_pos";
    internal const string ZdoBedPrefab = "hf_bed_prefab";
    internal const string ZdoBedCreator = "hf_bed_creator";
    internal const string ZdoPersonalBedConfigured = "hf_personal_bed_configured";
    internal const string ZdoPersonalBedPosition = "hf_personal_bed_pos";
    internal const string ZdoPersonalBedPrefab = "hf_personal_bed_prefab";
    internal const string ZdoPersonalBedCreator = "hf_personal_bed_creator";
    /// <summary>
    /// Home area, gathering spot, settlement patrol route and gateway doors each pair a Configured
    /// key with a value key and an Identity key under the same stem.
    /// </summary>
    internal const string ZdoHomeAreaConfigured = "hf_home_area_configured";
    internal const string ZdoHomeArea = "hf_home_area";
    internal const string ZdoHomeAreaIdentity = "hf_home_area_identity";
    internal const string ZdoGatheringConfigured = "hf_gathering_configured";
    internal const string ZdoGatheringSpot = "hf_gathering_spot";
    internal const string ZdoGatheringIdentity = "hf_gathering_identity";
    internal const string ZdoCaretakerTasks = "hf_caretaker_tasks";
    internal const string ZdoLumberjackMode = "hf_lumberjack_mode";       // LumberjackWorkMode
    internal const string ZdoFarmerCrops = "hf_farmer_crops";
    internal const string ZdoFarmerMode = "hf_farmer_mode";
    internal const string ZdoFarmCrop = "hf_farm_crop";
    internal const string ZdoFarmCombined = "hf_farm_combined";
    internal const string ZdoFarmCombinedNext = "hf_farm_combined_next";
    internal const string ZdoLumberReplant = "hf_lumber_replant";
    internal const string ZdoFarmerMarkersConfigured = "hf_farmer_markers_configured";
    internal const string ZdoFarmerMarkers = "hf_farmer_markers";
    internal const string ZdoFarmerStockTargets = "hf_farmer_stock_targets";
    /// <summary>
    /// The stored string is hf_radius, not hf_work_radius, so search saved data by the string
    /// value. The same applies to ZdoBedClaim (hf_claim), ZdoNextSerial (hf_next_settler) and
    /// ZdoGuardScheduleInitialized (hf_guard_shift_initialized).
    /// </summary>
    internal const string ZdoWorkRadius = "hf_radius";
    internal const string ZdoRespawning = "hf_respawning";
    internal const string ZdoRespawnAt = "hf_respawn_at";
    internal const string ZdoNeedsInitialized = "hf_needs_init";
    internal const string ZdoHappiness = "hf_happiness";
    internal const string ZdoMoraleReasons = "hf_morale_reasons";
    internal const string ZdoNeedsEvaluatedDay = "hf_needs_eval_day";
    internal const string ZdoUnhappyDays = "hf_unhappy_days";
    internal const string ZdoDinnerDay = "hf_dinner_day";
    internal const string ZdoDinnerMissedDay = "hf_dinner_missed_day";
    internal const string ZdoBreakfastDay = "hf_breakfast_day";
    internal const string ZdoBreakfastMissedDay = "hf_breakfast_missed_day";
    internal const string ZdoSleepStartedDay = "hf_sleep_started_day";
    internal const string ZdoSleepStartedAt = "hf_sleep_started_at";
    internal const string ZdoSleptDay = "hf_slept_day";
    internal const string ZdoHealedDay = "hf_healed_day";
    internal const string ZdoSleepMissedDay = "hf_sleep_missed_day";
    internal const string ZdoSeatedMealDay = "hf_seated_meal_day";
    internal const string ZdoSocialMealDay = "hf_social_meal_day";
    internal const string ZdoThreatDay = "hf_threat_day";
    internal const string ZdoMealKind = "hf_meal_kind";
    internal const string ZdoMealEnd = "hf_meal_end";
    internal const string ZdoMealSearchUntil = "hf_meal_search_until";
    internal const string ZdoLastFood = "hf_last_food";
    internal const string ZdoWorkstation = "hf_workstation";
    internal const string ZdoWorkstationPreviousRole = "hf_workstation_prev_role";
    internal const string ZdoGuardShiftStart = "hf_guard_shift_start";
    internal const string ZdoGuardShiftEnd = "hf_guard_shift_end";
    internal const string ZdoGuardScheduleInitialized = "hf_guard_shift_initialized";
    /// <summary>
    /// The guard patrol keys have no Identity key and use different strings from ZdoPatrolRoute and
    /// ZdoPatrolRouteIdentity further down, so the two routes never share storage.
    /// </summary>
    internal const string ZdoGuardPatrolConfigured = "hf_guard_patrol_configured";
    internal const string ZdoGuardPatrolRoute = "hf_guard_patrol_route";
    internal const string ZdoFollowerTarget = "hf_follower_target";
    internal const string ZdoFollowerTargetName = "hf_follower_target_name";
    internal const string ZdoFollowerMode = "hf_follower_mode";
    internal const string ZdoFollowerWaitPosition = "hf_follower_wait_position";
    internal const string ZdoFollowerCombatMode = "hf_follower_combat_mode";
    internal const string ZdoWeaponMode = "hf_weapon_mode";
    internal const string ZdoPreferredMeleeWeapon = "hf_preferred_melee_weapon";
    internal const string ZdoPreferredRangedWeapon = "hf_preferred_ranged_weapon";
    internal const string ZdoAppearanceInitialized = "hf_appearance_initialized";
    internal const string ZdoAppearanceBody = "hf_appearance_body";
    internal const string ZdoAppearanceHair = "hf_appearance_hair";
    internal const string ZdoAppearanceBeard = "hf_appearance_beard";
    internal const string ZdoAppearanceHairColor = "hf_appearance_hair_color";
    internal const string ZdoAppearanceSkinTone = "hf_appearance_skin_tone";
    internal const string ZdoSocializedDay = "hf_socialized_day";
    internal const string ZdoSocialLine = "hf_social_line";
    internal const string ZdoSocialLineSequence = "hf_social_line_sequence";
    internal const string ZdoSocialLineTime = "hf_social_line_time";
    internal const string ZdoBedClaim = "hf_claim";
    internal const string ZdoBedClaimIdentity = "hf_claim_identity";
    internal const string ZdoNextSerial = "hf_next_settler";              // global serial counter
    internal const string ZdoRecruitmentCount = "hf_recruitment_count";   // lifetime recruitments in this world
    internal const string ZdoSettlementAlert = "hf_settlement_alert";
    internal const string ZdoDefenseThreatUntil = "hf_defense_threat_until";
    internal const string ZdoPatrolRouteConfigured = "hf_patrol_route_configured";
    internal const string ZdoPatrolRoute = "hf_patrol_route";
    internal const string ZdoPatrolRouteIdentity = "hf_patrol_route_identity";
    internal const string ZdoGatewayDoorsConfigured = "hf_gateway_doors_configured";
    internal const string ZdoGatewayDoors = "hf_gateway_doors";
    internal const string ZdoGatewayDoorsIdentity = "hf_gateway_doors_identity";
    internal const string ZdoGatewayMarkerEnabled = "hf_gateway_marker";
    internal const string ZdoGatewayMarkerHearth = "hf_gateway_hearth";
    internal const string ZdoGatewayMarkerCreator = "hf_gateway_creator";
    internal const string ZdoFlags = "hf_flags";

    // RPC names.
    internal const string RpcSetRole = "hf_SetRole";
    /// <summary>
    /// RPC names share the hf_ prefix with the ZDO keys but continue in PascalCase, while every key
    /// string here is all lower case, so no RPC name can equal a key string.
    /// </summary>
    internal const string RpcSetStorage = "hf_SetStorage";
    internal const string RpcSetFlags = "hf_SetFlags";
    internal const string RpcSetCaretakerTasks = "hf_SetCaretakerTasks";
    internal const string RpcSetLumberjackMode = "hf_SetLumberjackMode";
    internal const string RpcSetFarmerCrops = "hf_SetFarmerCrops";
    internal const string RpcSetFarmerMode = "hf_SetFarmerMode";
    internal const string RpcSetFarmerMarkers = "hf_SetFarmerMarkers";
    internal const string RpcSetFarmerStockTarget = "hf_SetFarmerStockTarget";
    internal const string RpcDismiss = "hf_Dismiss";
    internal const string RpcTransferHearth = "hf_TransferHearth";
    internal const string RpcSetChestSort = "hf_SetChestSort";
    internal const string RpcSetGuardSchedule = "hf_SetGuardSchedule";
    internal const string RpcSetGuardPatrolRoute = "hf_SetGuardPatrolRoute";
    internal const string RpcFollowerCommand = "hf_FollowerCommand";
    internal const string RpcSetFollowerCombatMode = "hf_SetFollowerCombatMode";
    internal const string RpcSetWeaponMode = "hf_SetWeaponMode";
    internal const string RpcSetPreferredWeapon = "hf_SetPreferredWeapon";
    internal const string RpcCycleAppearance = "hf_CycleAppearance";
    internal const string RpcRenameSettler = "hf_RenameSettler";
    internal const string RpcSetPatrolRoute = "hf_SetPatrolRoute";
    internal const string RpcToggleSettlementAlert = "hf_ToggleSettlementAlert";
    internal const string RpcSignalDefenseThreat = "hf_SignalDefenseThreat";
    internal const string RpcSetFarmCrop = "hf_SetFarmCrop";
    internal const string RpcSetFarmSelection = "hf_SetFarmSelection";
    internal const string RpcSetIntakeStorage = "hf_SetIntakeStorage";
    internal const string RpcSetIntakeStorageRoles = "hf_SetIntakeStorageRoles";
    internal const string RpcSetGatewayDoors = "hf_SetGatewayDoors";
    internal const string RpcSetPlacePreference = "hf_SetPlacePreference";
    internal const string RpcSetPersonalBed = "hf_SetPersonalBed";
    internal const string RpcRenamePlace = "hf_RenamePlace";
    /// <summary>
    /// An RPC registered under one string is matched only by that exact string, so renaming any
    /// name here changes what every peer must send and listen for.
    /// </summary>
    internal const string RpcSetPlaceRadius = "hf_SetPlaceRadius";
}
