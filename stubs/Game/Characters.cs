// Plain stand-in for the game's characters (Character, Humanoid, Player), their AI, attacks and hits, written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public GameObject m_visual;
    /// <summary>What the creature leaves where it dies.</summary>
    public List<GameObject> m_dropWhenDestroyed = new List<GameObject>();

    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;

    private bool m_healthSet;
    private float m_currentHealth;
    private bool m_dead;
    private bool m_tamed;
    private bool m_walk;
    private bool m_run;
    private bool m_crouch;
    private Vector3 m_lookDir;
    private Vector3 m_lastPosition;
    private bool m_positionTracked;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>() ?? gameObject.AddComponent<ZSyncAnimation>();
        if (m_lookDir == Vector3.zero) m_lookDir = transform.forward;
    }

    protected virtual void FixedUpdate()
    {
        Vector3 position = transform.position;
        float dt = Time.fixedDeltaTime;
        // Velocity is the distance the transform moved in one fixed step, so 0.6 m over 0.02 s
        // gives 30 m/s, and the first step gives zero; the game's GetVelocity reads the Rigidbody
        // instead.
        m_currentVel = m_positionTracked && dt > 0f ? (position - m_lastPosition) / dt : Vector3.zero;
        m_lastPosition = position;
        m_positionTracked = true;
    }

    public static List<Character> GetAllCharacters() => FindObjectsByType<Character>(FindObjectsSortMode.None).ToList();

    public virtual string GetHoverText() => "";
    public virtual string GetHoverName() => m_name;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public virtual bool IsPlayer() => false;

    public float GetHealth() => m_healthSet ? m_currentHealth : GetMaxHealth();
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health)
    {
        m_healthSet = true;
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_currentHealth > 0f) m_dead = false;
        else Die();
    }
    public bool IsDead() => m_dead;

    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;

    public void SetWalk(bool walk) => m_walk = walk;
    public bool IsWalking() => m_walk;
    public void SetRun(bool run) => m_run = run;
    public bool IsRunning() => m_run && !m_walk;
    public void SetCrouch(bool crouch) => m_crouch = crouch;
    public bool IsCrouching() => m_crouch;
    public bool IsSwimming() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
    public bool IsOnGround() =>
        transform.position.y <= ZoneSystem.GroundHeight + 0.1f ||
        Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 0.3f).Any(h => h.collider != null && !h.collider.transform.IsChildOf(transform));
    public bool CanMove() => !m_dead && enabled;

    /// <summary>
    /// transitionTime is ignored and the look direction changes at once; in the game the character
    /// turns towards it over time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir == Vector3.zero ? transform.forward : m_lookDir;
    public Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();

    private Collider BodyCollider() => GetComponents<Collider>().FirstOrDefault(c => c.enabled && !c.isTrigger);
    public Vector3 GetCenterPoint() { var c = BodyCollider(); return c != null ? c.bounds.center : transform.position; }
    public Vector3 GetEyePoint() { var c = BodyCollider(); return c != null ? c.bounds.center + Vector3.up * (c.bounds.extents.y * 0.8f) : transform.position; }
    public float GetRadius() { var c = BodyCollider(); return c != null ? Mathf.Max(c.bounds.extents.x, c.bounds.extents.z) : 0f; }
    public Vector3 GetVelocity() => m_currentVel;

    public Ship GetStandingOnShip()
    {
        foreach (var hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 1f).OrderBy(h => h.distance))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            return hit.collider.GetComponentInParent<Ship>();
        }
        return null;
    }

    public virtual bool IsBlocking() => false;
    public virtual float GetBodyArmor() => 0f;

    /// <summary>
    /// The hit lands at once on this object with no armor and no damage modifiers; the game sends
    /// it through the network view to the object's owner, which also applies armor and resistances.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        if (IsBlocking() && this is Humanoid humanoid && humanoid.BlockAttack(hit, hit.GetAttacker())) return;
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// showDamageText, triggerEffects and mod are ignored, so no damage numbers, hit effects or
    /// modifier scaling happen here, unlike in the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (hit == null || m_dead) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        var attacker = hit.GetAttacker();
        m_currentHealth = Mathf.Max(0f, GetHealth() - damage);
        m_healthSet = true;
        m_onDamaged?.Invoke(damage, attacker);
        var ai = GetBaseAI();
        if (ai != null) ai.OnDamaged(attacker);
        if (m_currentHealth <= 0f) Die();
    }

    private void Die()
    {
        if (m_dead) return;
        m_dead = true;
        m_onDeath?.Invoke();
        WorldObjects.Spawn(m_dropWhenDestroyed, transform.position);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    [Serializable] public class ItemSet { }
    [Serializable] public class RandomItem { }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_hiddenRightItem;

    public bool m_blocking;
    public float m_blockTimer;

    private Inventory m_inventory;
    private Attack m_currentAttack;
    private Attack m_previousAttack;
    private float m_lastAttackTime = -1000f;
    private int m_attackFrame;

    protected override void Awake()
    {
        base.Awake();
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    private void OnInventoryChanged()
    {
        foreach (var item in Slots())
            if (item != null && !m_inventory.ContainsItem(item)) UnequipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && Slots().Contains(item);

    private ItemDrop.ItemData[] Slots() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenLeftItem, m_hiddenRightItem };

    /// <summary>
    /// triggerEquipEffects is ignored, so no equip effects or visual change follow, as they would
    /// in the game.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && NeedsBothHands(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && NeedsBothHands(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        return true;
    }

    private static bool NeedsBothHands(ItemDrop.ItemData item)
    {
        var type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.Attach_Atgeir ||
               type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
    }

    public void UnequipAllItems()
    {
        foreach (var item in Slots()) UnequipItem(item, false);
    }

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem ?? (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? m_leftItem : null);

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public override bool IsBlocking() => m_blocking && !InAttack();

    public override float GetBodyArmor()
    {
        float total = 0f;
        foreach (var item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem })
            if (item != null) total += item.GetArmor();
        return total;
    }

    /// <summary>
    /// target and secondaryAttack are ignored, so the weapon's primary attack is always used and no
    /// stamina is spent; the game uses the secondary attack when asked for it.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        var attack = weapon.m_shared.m_attack.Clone();
        float sinceLast = Time.time - m_lastAttackTime;
        if (!attack.Start(this, m_body, m_zanim, null, GetComponent<VisEquipment>(), weapon, m_previousAttack, sinceLast, attack.m_bowDraw ? 0f : 1f))
            return false;
        m_currentAttack = attack;
        m_previousAttack = attack;
        m_attackFrame = Time.frameCount;
        m_lastAttackTime = Time.time;
        return true;
    }

    public bool InAttack() => m_currentAttack != null;

    /// <summary>
    /// An attack counts as under way only until the next frame; in the game it lasts until its
    /// animation ends.
    /// </summary>
    private void Update()
    {
        if (m_currentAttack != null && Time.frameCount > m_attackFrame) m_currentAttack = null;
    }

    // A shield stops only a hit that comes from the front: one whose direction runs along the body's facing came from behind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker) => IsBlocking() && GetCurrentBlocker() != null && Vector3.Dot(hit.m_dir, transform.forward) <= 0f;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public bool m_distantTeleport;
    public GameObject m_tombstone;
    public readonly List<string> m_messages = new List<string>();

    private long m_playerID;
    private string m_playerName = "";
    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;

    public Player() { m_faction = Faction.Players; }

    public static List<Player> GetAllPlayers() => FindObjectsByType<Player>(FindObjectsSortMode.None).ToList();

    public static Player GetPlayer(long playerID) => GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerID);

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (var p in GetAllPlayers())
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        m_nview?.GetZDO()?.Set(ZDOVars.s_playerID, playerID);
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;

    public bool IsKnownMaterial(string name) => name != null && m_knownMaterial.Contains(name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// Attachment is inferred when any chair's attach point lies within 0.05 of the player; the
    /// game keeps it as a state that is set when the player sits down.
    /// </summary>
    public bool IsAttached() =>
        FindObjectsByType<Chair>(FindObjectsSortMode.None).Any(c => c.m_attachPoint != null && Vector3.Distance(c.m_attachPoint.position, transform.position) < 0.05f);
    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// The player moves on the next fixed step with no wait; the game first waits for the area
    /// around the target to load.
    /// </summary>
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
    }

    protected override void FixedUpdate()
    {
        UpdateTeleport(Time.fixedDeltaTime);
        base.FixedUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
        m_distantTeleport = false;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private readonly Dictionary<string, int> m_triggers = new Dictionary<string, int>();
    public void SetBool(string name, bool value) => m_bools[name] = value;
    /// <summary>
    /// Bools and trigger counts are only kept in dictionaries and never reach an Animator or the
    /// network, as they would in the game's ZSyncAnimation.
    /// </summary>
    public void SetTrigger(string name) => m_triggers[name] = m_triggers.TryGetValue(name, out int n) ? n + 1 : 1;
}

public class StaticTarget : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    public float m_alertRange = 9f;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_smoothMovement = true;
    public float m_moveMinAngle = 10f;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;

    public Character m_character;
    public ZNetView m_nview;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos;
    public float m_timeSinceSensedTargetCreature;

    private bool m_alerted;
    private GameObject m_follow;
    protected bool m_patrol;
    protected Vector3 m_patrolPoint;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null || m_character.IsDead()) return;
        m_character.m_moveDir = Vector3.zero;
        float dt = Time.fixedDeltaTime;
        m_timeSinceSensedTargetCreature += dt;
        UpdateAI(dt);
    }

    public virtual bool UpdateAI(float dt) => true;

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        var fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        var fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb) return false;
        return fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }

    public Character GetTargetCreature() => m_targetCreature;

    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAlerted() => m_alerted;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    public void SetPatrolPoint(Vector3 point) { m_patrol = true; m_patrolPoint = point; }

    internal virtual void OnDamaged(Character attacker)
    {
        SetAlerted(true);
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
            m_lastKnownTargetPos = attacker.transform.position;
            m_timeSinceSensedTargetCreature = 0f;
        }
    }

    public bool CanSeeTarget(Character target)
    {
        if (target == null || m_character == null) return false;
        Vector3 from = m_character.GetEyePoint();
        Vector3 to = target.GetCenterPoint();
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        if (distance < 0.01f) return true;
        foreach (var hit in Physics.RaycastAll(from, delta / distance, distance))
        {
            if (hit.collider == null) continue;
            var owner = hit.collider.GetComponentInParent<Character>();
            if (owner == m_character || owner == target) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The transform is moved straight at the point by speed × dt, with no path-finding or physics;
    /// for example, walk speed 2 at dt 0.02 steps 0.04 m. The game's BaseAI only sets a move
    /// direction, and the character's own motion carries it.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null) return false;
        Vector3 pos = transform.position;
        Vector3 delta = point - pos;
        Vector3 flat = new Vector3(delta.x, 0f, delta.z);
        float flatDistance = flat.magnitude;
        if (flatDistance <= dist)
        {
            StopMoving();
            return true;
        }
        bool running = run && !m_character.IsWalking();
        float speed = running ? m_character.m_runSpeed : m_character.m_walkSpeed;
        float step = Mathf.Min(speed * dt, flatDistance - dist);
        Vector3 move = delta * (step / flatDistance);
        transform.position = pos + move;
        Vector3 dir = flat / flatDistance;
        transform.rotation = Quaternion.LookRotation(dir);
        m_character.m_moveDir = dir;
        m_character.SetRun(running);
        return flatDistance - step <= dist;
    }

    /// <summary>
    /// No avoidance is done here: this is MoveTo, while the game steers around obstacles.
    /// </summary>
    public bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run) => MoveTo(dt, point, dist, run);

    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.m_moveDir = Vector3.zero;
        m_character.SetRun(false);
    }
}

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    private bool m_eventCreature;
    private float m_lastAttack = -1000f;

    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;
    public bool IsEventCreature() => m_eventCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt) => humanoid != null ? humanoid.GetCurrentWeapon() : null;

    public override bool UpdateAI(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null) FindTarget();
        if (m_targetCreature != null)
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_timeSinceSensedTargetCreature = 0f;
            var humanoid = m_character as Humanoid;
            var weapon = humanoid != null ? SelectBestAttack(humanoid, dt) : null;
            if (weapon != null && humanoid.GetCurrentWeapon() != weapon) humanoid.EquipItem(weapon, false);
            float reach = (weapon != null ? weapon.m_shared.m_aiAttackRange : 1.5f) + m_targetCreature.GetRadius();
            if (!MoveTo(dt, m_lastKnownTargetPos, reach, true)) return true;
            Vector3 look = m_targetCreature.GetCenterPoint() - m_character.GetEyePoint();
            m_character.SetLookDir(look, 0f);
            // A creature attacks at most once a second.
            if (humanoid != null && !humanoid.InAttack() && Time.time - m_lastAttack >= 1f && humanoid.StartAttack(m_targetCreature, false))
                m_lastAttack = Time.time;
            return true;
        }
        var follow = GetFollowTarget();
        if (follow != null)
        {
            float distance = Vector3.Distance(transform.position, follow.transform.position);
            MoveTo(dt, follow.transform.position, 3f, distance > 10f);
            return true;
        }
        if (m_patrol && Vector3.Distance(transform.position, m_patrolPoint) > m_randomMoveRange)
        {
            MoveTo(dt, m_patrolPoint, 1f, false);
            return true;
        }
        StopMoving();
        return true;
    }

    private void FindTarget()
    {
        Character best = null;
        float bestDistance = m_alertRange;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d <= bestDistance) { best = c; bestDistance = d; }
        }
        if (best == null) return;
        m_targetCreature = best;
        SetAlerted(true);
    }
}

public class VisEquipment : MonoBehaviour
{
    private int m_modelIndex;
    private string m_hairItem = "";
    private string m_beardItem = "";
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;

    /// <summary>
    /// These setters only store the values; the game also writes them to the object's network data
    /// and rebuilds the visible model.
    /// </summary>
    public void SetModel(int index) => m_modelIndex = index;
    public void SetHairItem(string name) => m_hairItem = name ?? "";
    public void SetBeardItem(string name) => m_beardItem = name ?? "";
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
}

[Serializable]
public class Attack
{
    public bool m_bowDraw;
    public bool m_hitTerrain = true;
    public string m_attackAnimation = "";
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public AnimationCurve m_drawVelocityCurve;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public BaseAI m_baseAI;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;
    [NonSerialized] public float m_attackDrawPercentage;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// The shot or blow happens inside Start; the game waits for the attack animation's trigger
    /// event before it fires or hits.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, object zanim, object animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_baseAI = character != null ? character.GetBaseAI() : null;
        m_attackDrawPercentage = attackDrawPercentage;
        // Only a weapon that takes ammunition shoots what the character has in its ammo slot.
        m_ammoItem = character != null && !string.IsNullOrEmpty(weapon?.m_shared.m_ammoType) ? character.m_ammoItem : null;
        if (!string.IsNullOrEmpty(m_attackAnimation)) (zanim as ZSyncAnimation)?.SetTrigger(m_attackAnimation);
        // A shooting attack releases its projectile (the ammo's, if it has one) from the spawn point along the aim,
        // at the speed of its draw, with the weapon's and the ammo's damage; each shot spends one of the ammo.
        var ammoAttack = m_ammoItem?.m_shared.m_attack;
        var projectile = ammoAttack?.m_attackProjectile ?? m_attackProjectile;
        if (projectile != null)
        {
            GetProjectileSpawnPoint(out var spawnPoint, out var aimDir);
            var shot = UnityEngine.Object.Instantiate(projectile, spawnPoint, Quaternion.LookRotation(aimDir));
            float max = m_projectileVel, min = m_projectileVelMin;
            if (ammoAttack?.m_attackProjectile != null) { max += ammoAttack.m_projectileVel; min += ammoAttack.m_projectileVelMin; }
            float speed = m_bowDraw ? Mathf.Lerp(min, max, attackDrawPercentage) : max;
            var hit = new HitData { m_damage = weapon.m_shared.m_damages };
            if (m_ammoItem != null) hit.m_damage = Sum(hit.m_damage, m_ammoItem.m_shared.m_damages);
            hit.SetAttacker(character);
            shot.GetComponent<Projectile>()?.Setup(character, aimDir * speed, hit);
            if (m_ammoItem != null) character.GetInventory().RemoveItem(m_ammoItem, 1);
        }
        else if (character != null && weapon != null) Strike(character, weapon);
        return true;
    }

    /// <summary>A melee swing lands on the nearest damageable object the character faces within its reach,
    /// with the weapon's damage and tool tier, through that object's own Damage.</summary>
    private static void Strike(Humanoid character, ItemDrop.ItemData weapon)
    {
        // Only the nearest object in reach is hit; in the game a melee swing can hit several
        // targets within its arc.
        const float reach = 3.5f;
        Vector3 from = character.transform.position, eye = character.GetEyePoint();
        Collider best = null;
        Action<HitData> damage = null;
        Vector3 point = from;
        float bestDistance = reach;
        foreach (var c in Physics.OverlapSphere(from, reach))
        {
            if (c.isTrigger || c.transform.IsChildOf(character.transform)) continue;
            Vector3 p = c.ClosestPoint(from);
            float d = Vector3.Distance(from, p);
            if (d > bestDistance || Vector3.Angle(character.GetLookDir(), p - eye) > 60f) continue;
            var target = DamageOf(c, character);
            if (target == null) continue;
            best = c; damage = target; point = p; bestDistance = d;
        }
        if (best == null) return;
        var hit = new HitData { m_damage = weapon.m_shared.m_damages, m_toolTier = (short)weapon.m_shared.m_toolTier, m_point = point, m_dir = (point - from).normalized, m_hitCollider = best };
        hit.SetAttacker(character);
        damage(hit);
    }

    /// <summary>What the collider's object takes a hit through; a blow passes over the attacker's own faction, as its arrows do.</summary>
    private static Action<HitData> DamageOf(Collider c, Character attacker)
    {
        var character = c.GetComponentInParent<Character>();
        if (character != null) return character.m_faction == attacker.m_faction ? null : character.Damage;
        var rock = c.GetComponentInParent<MineRock5>();
        if (rock != null) return rock.Damage;
        var tree = c.GetComponentInParent<TreeBase>();
        if (tree != null) return tree.Damage;
        var log = c.GetComponentInParent<TreeLog>();
        if (log != null) return log.Damage;
        var destructible = c.GetComponentInParent<Destructible>();
        if (destructible != null) return destructible.Damage;
        var piece = c.GetComponentInParent<WearNTear>();
        return piece != null ? (Action<HitData>)piece.Damage : null;
    }

    private static HitData.DamageTypes Sum(HitData.DamageTypes a, HitData.DamageTypes b) => new HitData.DamageTypes
    {
        m_damage = a.m_damage + b.m_damage, m_blunt = a.m_blunt + b.m_blunt, m_slash = a.m_slash + b.m_slash, m_pierce = a.m_pierce + b.m_pierce,
        m_chop = a.m_chop + b.m_chop, m_pickaxe = a.m_pickaxe + b.m_pickaxe, m_fire = a.m_fire + b.m_fire, m_frost = a.m_frost + b.m_frost,
        m_lightning = a.m_lightning + b.m_lightning, m_poison = a.m_poison + b.m_poison, m_spirit = a.m_spirit + b.m_spirit,
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character != null ? m_character.GetEyePoint() : Vector3.zero;
        aimDir = m_character != null ? m_character.GetAimDir(spawnPoint) : Vector3.forward;
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float factor)
        {
            m_damage *= factor; m_blunt *= factor; m_slash *= factor; m_pierce *= factor; m_chop *= factor; m_pickaxe *= factor;
            m_fire *= factor; m_frost *= factor; m_lightning *= factor; m_poison *= factor; m_spirit *= factor;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_slash, m_chop, m_pickaxe;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public short m_toolTier;
    public Collider m_hitCollider;
    public float m_radius;

    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>
    /// Every damage type is scaled by total / (total + ac), so 30 damage against 10 armor leaves
    /// 22.5; the game works out each damage type against the armor on its own, with a different
    /// formula.
    /// </summary>
    public void ApplyArmor(float ac)
    {
        float total = GetTotalDamage();
        if (total <= 0f || ac <= 0f) return;
        m_damage.Modify(total / (total + ac));
    }
}

/// <summary>A shot in flight: it falls by its gravity and hits the first character or solid thing on its way (not its
/// shooter), a character taking the shot's damage; it goes on a hit, at the ground, or after 10 s.</summary>
public class Projectile : MonoBehaviour
{
    public float m_gravity;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;
    private float m_age;

    internal void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
    }

    private void Update()
    {
        if (m_hitData == null) return;
        float dt = Time.deltaTime;
        m_age += dt;
        Vector3 from = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 step = m_vel * dt;
        foreach (var hit in Physics.RaycastAll(from, step, step.magnitude).OrderBy(h => h.distance))
        {
            if (hit.collider == null || hit.collider.isTrigger || hit.collider.GetComponentInParent<ItemDrop>() != null ||
                hit.collider.GetComponentInParent<Projectile>() != null) continue;
            var character = hit.collider.GetComponentInParent<Character>();
            // An arrow flies past its shooter and those of the shooter's own faction.
            if (character != null && (character == m_owner || m_owner != null && character.m_faction == m_owner.m_faction)) continue;
            // Only a character takes the shot's damage; in the game a projectile also damages the
            // trees, rocks and building pieces it hits.
            if (character != null) character.Damage(m_hitData);
            Gone();
            return;
        }
        transform.position = from + step;
        if (m_vel.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(m_vel);
        // The lifetime is fixed at 10 s here, and the ground is taken to be one flat height; the
        // game reads the lifetime from the projectile's own setting.
        if (transform.position.y <= ZoneSystem.GroundHeight || m_age >= 10f) Gone();
    }

    private void Gone()
    {
        m_hitData = null;
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else Destroy(gameObject);
    }
}

public class PlayerController : MonoBehaviour { }

public class Talker : MonoBehaviour { }

public class Skills : MonoBehaviour { }
