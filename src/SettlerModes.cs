/*
 * Command and mode enums for followers and farmers.
 */
using System;
using BepInEx;

namespace Hearthfolk;

internal enum FollowerCommand
{
    /// <summary>
    /// Commands start at 1, so 0 names no command.
    /// </summary>
    FollowMe = 1,
    WaitHere = 2,
    ReturnHome = 3,
}

internal enum FollowerMode
{
    Returning,
    Following,
    Waiting,
}

/// <summary>
/// Farmer modes are flags; FullCycle sets both Plant and Harvest.
/// </summary>
[Flags]
internal enum FarmerWorkMode
{
    None = 0,
    Plant = 1 << 0,
    Harvest = 1 << 1,
    FullCycle = Plant | Harvest,
}

internal enum FollowerCombatMode
{
    Defensive,
    Aggressive,
    Passive,
}
