/*
 * Presents a settler's own Humanoid inventory as a Container and adjusts the inventory screen
 * while that container is open. SettlerInventory binds itself to the body's inventory and the
 * container RPCs, and it gates open, stack and take-all requests on settlement management rights.
 * The MoveItemToThis patches unequip an equipped item before it leaves the open settler inventory
 * and re-equip it if it stayed. Other patches draw equip markers, turn an Alt-click on a weapon
 * into a preferred-weapon request and extend its tooltip. Bow shots from settlers owned by this
 * peer release at full draw and are aimed with lead and drop.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthfolk
{
    /// <summary>
    /// A Container that has no storage of its own; its inventory is the Humanoid's on the same
    /// object.
    /// </summary>
    internal sealed class SettlerInventory : Container
    {
        // Set once binding has succeeded, so repeated TryBind calls do nothing.
        internal bool Bound { get; private set; }

        /// <summary>
        /// If the network view or its ZDO is not ready yet, TryBind returns without setting Bound,
        /// so it can be called again later.
        /// </summary>
        private void Awake()
        {
            TryBind();
        }

        // Uses the body's own inventory as the container's and only serves the inventory RPCs to players
        // who may manage the settlement.
        internal void TryBind()
        {
            if (Bound) return;
            m_nview = GetComponent<ZNetView>();
            // Nothing has been changed at this point except m_nview, so a later call retries from
            // the start.
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null) return;

            var body = GetComponent<Humanoid>();
            if (body == null)
            {
                Jotunn.Logger.LogError("Hearthfolk: SettlerInventory requires a Humanoid on the same object.");
                return;
            }

            // The grid size is taken from the body's inventory, so the container shows every slot.
            m_inventory = body.GetInventory();
            m_name = "$hf_inventory";
            m_width = m_inventory.GetWidth();
            m_height = m_inventory.GetHeight();
            m_privacy = PrivacySetting.Public;
            m_checkGuardStone = false;
            m_autoDestroyEmpty = false;
            // OnContainerChanged is combined with any existing handler rather than replacing it,
            // so listeners already attached to the inventory still run.
            m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged,
                                                               new Action(OnContainerChanged));

            // Each request RPC that carries a requester id is wrapped in a permission check before
            // the base Container handler runs; the response RPCs are registered without a check.
            m_nview.Register<long>("RequestOpen", (sender, requesterId) =>
            {
                if (CanManageRequest(sender, requesterId, "resident inventory open")) RPC_RequestOpen(sender, requesterId);
            });
            m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
            m_nview.Register<long>("RPC_RequestStack", (sender, requesterId) =>
            {
                if (CanManageRequest(sender, requesterId, "resident inventory stack")) RPC_RequestStack(sender, requesterId);
            });
            m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
            m_nview.Register<long>("RequestTakeAll", (sender, requesterId) =>
            {
                if (CanManageRequest(sender, requesterId, "resident inventory take-all")) RPC_RequestTakeAll(sender, requesterId);
            });
            m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
            // Load and a CheckForChanges call every second start only after the RPCs exist; Bound
            // is set last, so an earlier return leaves binding retryable.
            Load();
            InvokeRepeating("CheckForChanges", 0f, 1f);
            Bound = true;
        }

        private bool CanManageRequest(long sender, long requesterId, string action)
        {
            // A request passes only if the sender is authenticated as the requester, the object is
            // a valid settler, and SettlementAccess lets that player manage the settlement at the
            // settler's home position; a missing controller denies it.
            if (!NetworkRequest.AuthenticatePlayer(sender, requesterId, action)) return false;
            var controller = GetComponent<SettlerController>();
            return controller != null && controller.IsValidSettler &&
                   SettlementAccess.CanManage(controller.SettlementOwnerId, requesterId, controller.HomePosition);
        }
    }

    // Moving an equipped item out of the open settler inventory unequips it first, and re-equips it
    // if it is still in that inventory afterwards.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    internal static class SettlerInventoryMoveItemPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Inventory fromInventory, ItemDrop.ItemData item,
            out SettlerInventoryTransfer.State __state)
        {
            // Harmony's __state hands the body and the equipped flag from this prefix to the
            // postfix of the same call.
            __state = SettlerInventoryTransfer.Before(fromInventory, item);
        }

        [HarmonyPostfix]
        private static void Postfix(Inventory fromInventory, ItemDrop.ItemData item,
            SettlerInventoryTransfer.State __state)
        {
            SettlerInventoryTransfer.After(fromInventory, item, __state);
        }
    }

    // The same handling for the overload that moves an item to a given slot.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class SettlerInventoryMoveItemToSlotPatch
    {
        // Same Before/After pairing as the two-argument overload; the slot coordinates are not
        // read.
        [HarmonyPrefix]
        private static void Prefix(Inventory fromInventory, ItemDrop.ItemData item,
            out SettlerInventoryTransfer.State __state)
        {
            __state = SettlerInventoryTransfer.Before(fromInventory, item);
        }

        [HarmonyPostfix]
        private static void Postfix(Inventory fromInventory, ItemDrop.ItemData item,
            SettlerInventoryTransfer.State __state)
        {
            SettlerInventoryTransfer.After(fromInventory, item, __state);
        }
    }

    /// <summary>
    /// A partial or refused move leaves the item in the source, so After puts it back on; a
    /// completed move leaves the item unequipped in the destination.
    /// </summary>
    internal static class SettlerInventoryTransfer
    {
        /// <summary>
        /// The default State has a null Body and WasEquipped false, which makes After do nothing.
        /// </summary>
        internal struct State
        {
            internal Humanoid Body;
            internal bool WasEquipped;
        }

        internal static State Before(Inventory source, ItemDrop.ItemData item)
        {
            var state = new State();
            var gui = InventoryGui.instance;
            var settler = gui != null ? gui.m_currentContainer as SettlerInventory : null;
            // Only moves out of the settler inventory currently open in the GUI are handled; a
            // null item, an unequipped item or any other source returns the default state.
            if (settler == null || settler.GetInventory() != source || item == null || !item.m_equipped) return state;

            state.Body = settler.GetComponent<Humanoid>();
            state.WasEquipped = true;
            // When the body really holds the item, unequipping goes through the body so its
            // equipment updates; otherwise only the item's flag is cleared.
            if (state.Body != null && state.Body.IsItemEquiped(item)) state.Body.UnequipItem(item, false);
            else item.m_equipped = false;
            return state;
        }

        internal static void After(Inventory source, ItemDrop.ItemData item, State state)
        {
            // ContainsItem tells whether the move actually took the item out; without a body there
            // is nothing to re-equip onto.
            if (!state.WasEquipped || state.Body == null || source == null || !source.ContainsItem(item)) return;
            state.Body.EquipItem(item, false);
        }
    }

    // Shows the equipped marker on the items the settler has equipped in the container grid.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    internal static class SettlerInventoryEquippedMarkerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            // Markers are only changed when the container grid is showing the open settler's
            // inventory.
            var container = __instance.m_currentContainer as SettlerInventory;
            InventoryGrid grid = __instance.m_containerGrid;
            var inventory = container != null ? container.GetInventory() : null;
            if (grid == null || inventory == null || grid.m_inventory != inventory) return;

            // Each item is matched to the grid element at the same slot, whose equipped marker
            // then follows m_equipped; with n items and m elements this takes at most n×m
            // comparisons.
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null) continue;
                foreach (InventoryGrid.Element element in grid.m_elements)
                {
                    if (element.m_pos.x != item.m_gridPos.x || element.m_pos.y != item.m_gridPos.y) continue;
                    if (element.m_equiped != null) element.m_equiped.enabled = item.m_equipped;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Alt-clicking a weapon in the settler's container grid sets it as the preferred weapon for
    /// its slot instead of running the normal item action.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class SettlerInventoryPreferredWeaponClickPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Returning true lets the vanilla handler run, so a click without Alt, outside the
            // container grid or on a non-weapon behaves as usual.
            if (!AltHeld() ||
                !(__instance.m_currentContainer is SettlerInventory settler) ||
                grid != __instance.m_containerGrid ||
                item == null || !SettlerController.IsWeaponType(item))
                return true;

            // A missing controller leaves the click consumed with no effect.
            settler.GetComponent<SettlerController>()?.RequestPreferredWeapon(item);
            return false; // Do not toggle equipment: this explicitly selects the slot's combat default.
        }

        private static bool AltHeld()
        {
            // Either Alt key counts, read at the moment of the click.
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }
    }

    // Adds the preferred-weapon note and the Alt-click hint to weapon tooltips in a settler inventory.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    internal static class SettlerInventoryPreferredWeaponTooltipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            var gui = InventoryGui.instance;
            var settler = gui != null ? gui.m_currentContainer as SettlerInventory : null;
            var controller = settler != null ? settler.GetComponent<SettlerController>() : null;
            // Only weapons in the open settler's own grid get the extra lines; tooltips for the
            // player's grid are left untouched.
            if (controller == null || tooltip == null || item == null ||
                __instance.GetInventory() != settler.GetInventory() || !SettlerController.IsWeaponType(item))
                return;

            // The slot follows the weapon kind: a bow gives Ranged, and any other weapon gives
            // Melee.
            var slot = SettlerController.IsBow(item) ? PreferredWeaponSlot.Ranged : PreferredWeaponSlot.Melee;
            string slotName = Localization.instance.Localize(slot == PreferredWeaponSlot.Ranged
                ? "$hf_weapon_preference_ranged" : "$hf_weapon_preference_melee");
            // The highlighted note appears only when this item is the current preference for its
            // slot, while the hint line is added for every weapon.
            if (controller.IsPreferredWeapon(item, out var current))
            {
                string itemName = Localization.instance.Localize(item.m_shared.m_name);
                tooltip.m_text += "\n\n<color=#FFD37F>" +
                                  Localization.instance.Localize("$hf_preferred_weapon_set", slotName, itemName) +
                                  "</color>";
            }
            tooltip.m_text += "\n" + Localization.instance.Localize("$hf_inventory_weapon_hint", slotName);
        }
    }

    // Settlers owned by this peer always release bows at full draw.
    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class SettlerBowDrawPatches
    {
        /// <summary>
        /// __0 is the attacking Humanoid and __8 the ninth argument of Attack.Start; non-bow
        /// attacks, other characters and settlers not owned by this peer pass through unchanged.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid __0, ref float __8)
        {
            if (!__instance.m_bowDraw || !(__0 is SettlerBody) || __0.m_nview == null ||
                !__0.m_nview.IsValid() || !__0.m_nview.IsOwner()) return;
            __8 = 1f;
        }
    }

    // Aims a settler's shot at where its target will be, leading for the target's velocity and the
    // projectile's drop.
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class SettlerProjectilePatches
    {
        /// <summary>
        /// __0 is the spawn point and __1 the launch direction, which is replaced with a unit
        /// vector toward the predicted aim point.
        /// </summary>
        private static void Postfix(Attack __instance, ref Vector3 __0, ref Vector3 __1)
        {
            var shooter = __instance?.m_character;
            if (!(shooter is SettlerBody) || shooter.m_nview == null ||
                !shooter.m_nview.IsValid() || !shooter.m_nview.IsOwner())
                return;

            var target = __instance.m_baseAI?.GetTargetCreature();
            if (target == null || target.IsDead()) return;

            // A target at the spawn point gives no usable direction, so the vanilla aim is kept.
            Vector3 targetOffset = target.GetCenterPoint() - __0;
            if (targetOffset.sqrMagnitude <= 0.001f) return;

            Vector3 vanillaDirection = __1;
            float speed = ProjectileSpeed(__instance);
            float interceptTime = InterceptTime(targetOffset, target.GetVelocity(), speed);
            // Example: a target 20 m ahead moving sideways at 5 m/s against a 50 m/s shot gives
            // t≈0.40 s, so the aim point shifts about 2 m sideways.
            Vector3 aimPoint = target.GetCenterPoint() + target.GetVelocity() * interceptTime;

            // Projectile gravity only; drag is ignored.
            float rise = 0.5f * ProjectileGravity(__instance) * interceptTime * interceptTime;
            // The aim point is raised by 0.5·g·t²; for example, gravity 5 with t 0.4 s raises it
            // 0.4 m.
            if (rise > 0f) aimPoint += Vector3.up * rise;

            Vector3 corrected = aimPoint - __0;
            if (corrected.sqrMagnitude <= 0.001f) return;

            __1 = corrected.normalized;
            LogCorrectionOncePerFrame(shooter, target, __0, vanillaDirection, __1,
                __instance.m_attackDrawPercentage, speed, interceptTime);
        }

        /// <summary>
        /// When the ammo has its own projectile, its velocities are added to the weapon's and its
        /// draw curve is used. A bow lerps from the minimum to the maximum speed by the curve at
        /// the current draw, and the result is never below 0.1.
        /// </summary>
        private static float ProjectileSpeed(Attack attack)
        {
            float maxSpeed = attack.m_projectileVel;
            float minSpeed = attack.m_projectileVelMin;
            Attack ammoAttack = attack.m_ammoItem?.m_shared?.m_attack;
            AnimationCurve drawCurve = attack.m_drawVelocityCurve;
            if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
            {
                maxSpeed += ammoAttack.m_projectileVel;
                minSpeed += ammoAttack.m_projectileVelMin;
                drawCurve = ammoAttack.m_drawVelocityCurve;
            }
            if (!attack.m_bowDraw) return Mathf.Max(maxSpeed, 0.1f);

            float curved = drawCurve != null ? drawCurve.Evaluate(attack.m_attackDrawPercentage)
                                             : attack.m_attackDrawPercentage;
            return Mathf.Max(Mathf.Lerp(minSpeed, maxSpeed, curved), 0.1f);
        }

        /// <summary>
        /// The ammo's projectile prefab is used when it has one, otherwise the attack's own; a
        /// missing Projectile component or negative gravity gives 0.
        /// </summary>
        private static float ProjectileGravity(Attack attack)
        {
            var prefab = attack.m_attackProjectile;
            Attack ammoAttack = attack.m_ammoItem?.m_shared?.m_attack;
            if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
                prefab = ammoAttack.m_attackProjectile;
            var projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
            return projectile != null ? Mathf.Max(0f, projectile.m_gravity) : 0f;
        }

        // Root of |targetOffset + targetVelocity*t| = projectileSpeed*t: the smaller one when both are
        // positive, otherwise the larger one. Capped at 1.5 s, with a distance/speed fallback.
        private static float InterceptTime(Vector3 offset, Vector3 targetVelocity, float projectileSpeed)
        {
            float speedSquared = projectileSpeed * projectileSpeed;
            float quadratic = targetVelocity.sqrMagnitude - speedSquared;
            float linear = 2f * Vector3.Dot(offset, targetVelocity);
            float constant = offset.sqrMagnitude;
            // The fallback is straight-line flight time, capped at 1.5 s; the speed from
            // ProjectileSpeed is at least 0.1, so the division stays finite.
            float fallback = Mathf.Min(Mathf.Sqrt(constant) / projectileSpeed, 1.5f);

            // When target speed nearly equals projectile speed the equation becomes linear, giving
            // t = −c/b, which is used only if positive.
            if (Mathf.Abs(quadratic) < 0.001f)
            {
                if (Mathf.Abs(linear) < 0.001f) return fallback;
                float single = -constant / linear;
                return single > 0f ? Mathf.Min(single, 1.5f) : fallback;
            }

            float discriminant = linear * linear - 4f * quadratic * constant;
            if (discriminant < 0f) return fallback; // unreachable: keep lead.
            float root = Mathf.Sqrt(discriminant);
            float lower = (-linear - root) / (2f * quadratic);
            float upper = (-linear + root) / (2f * quadratic);
            // With the 20 m, 5 m/s, 50 m/s example the roots are ±0.40 s; since only one is
            // positive, the larger one, 0.40 s, is taken.
            float time = lower > 0f && upper > 0f ? Mathf.Min(lower, upper) : Mathf.Max(lower, upper);
            return time > 0f ? Mathf.Min(time, 1.5f) : fallback;
        }

        /// <summary>
        /// Keyed by the shooter's instance id, this lets each shooter log at most once per frame.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> LastLoggedFrame =
            new System.Collections.Generic.Dictionary<int, int>();

        private static void LogCorrectionOncePerFrame(Character shooter, Character target, Vector3 origin,
            Vector3 vanillaDirection, Vector3 correctedDirection, float draw, float speed, float flightTime)
        {
            int shooterId = shooter.GetInstanceID();
            if (LastLoggedFrame.TryGetValue(shooterId, out int frame) && frame == Time.frameCount) return;
            // Recording the frame before logging means a second shot from the same shooter in this
            // frame is skipped.
            LastLoggedFrame[shooterId] = Time.frameCount;

            Diagnostics.Log("Hearthfolk[shot-release]: target=" + target.name + " " +
                            "dist=" + Vector3.Distance(origin, target.GetCenterPoint()).ToString("0.0") + " " +
                            "draw=" + draw.ToString("0.00") + " " +
                            "speed=" + speed.ToString("0.0") + " flight=" + flightTime.ToString("0.000") + "s " +
                            "targetSpeed=" + target.GetVelocity().magnitude.ToString("0.0") + " " +
                            "corrected=" + Vector3.Angle(vanillaDirection, correctedDirection).ToString("0.0") + "deg");
        }
    }
}
