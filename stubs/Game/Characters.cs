// Plain stand-in for the game's characters (Character, Humanoid, Player), their AI, attacks and hits, written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public virtual string GetHoverText() => "";
    public virtual string GetHoverName() => name;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) { }
}

public class Humanoid : Character
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool BlockAttack(HitData hit, Character attacker) => false;
}

public class Player : Humanoid
{
    [MethodImpl(MethodImplOptions.NoInlining)] private void UpdateTeleport(float dt) { }
}

public class BaseAI : MonoBehaviour
{
    public virtual bool UpdateAI(float dt) => true;
}

public class MonsterAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt) => null;
}

public class VisEquipment : MonoBehaviour { }

public class Attack
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Start(Humanoid character, Rigidbody body, object zanim, object animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage) => false;
    [MethodImpl(MethodImplOptions.NoInlining)] private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir) { spawnPoint = default; aimDir = default; }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
}
