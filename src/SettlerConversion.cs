/*
 * Builds a settler body from a cloned Player prefab. It adds a SettlerBody, copies the Character
 * and Humanoid fields the Player carried onto it, clears every loadout source, strips player-only
 * components and attaches a tuned SettlerAI. Convert must run on a clone that still has its Player
 * component, since the field copy reads from it before the strip destroys it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Hearthfolk
{
    // Turns a cloned player prefab into a settler body.
    internal static class SettlerConversion
    {
        /// <summary>
        /// DeclaredOnly limits each pass to the fields one type declares, so the two calls cover
        /// Character and then Humanoid without touching fields declared on Player.
        /// </summary>
        private const BindingFlags DeclaredInstance = BindingFlags.Instance | BindingFlags.Public |
                                                      BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Copies the Character and Humanoid fields onto a new SettlerBody, strips the player-only
        // components and adds the settler AI.
        internal static Humanoid Convert(GameObject clone)
        {
            var player = clone.GetComponent<Player>();
            if (player == null)
            {
                Jotunn.Logger.LogError("Hearthfolk: base prefab is not a Player; settler body cannot be built.");
                return null;
            }

            var body = clone.AddComponent<SettlerBody>();
            // Both copies run before the Player is stripped; the new SettlerBody starts with
            // default field values, so it only gets the prefab's configuration from these copies.
            CopyDeclaredFields(typeof(Character), player, body);
            CopyDeclaredFields(typeof(Humanoid), player, body);

            body.m_name = "$hf_settler";
            body.m_faction = Character.Faction.Players;
            body.m_group = string.Empty;
            body.m_boss = false;
            // Health comes from config with a floor of 10, and a missing config entry gives 100.
            body.m_health = Mathf.Max(10f, HfConfig.SettlerHealth?.Value ?? 100f);

            // No default or random loadout: a settler only carries what it is given.
            body.m_defaultItems = Array.Empty<GameObject>();
            body.m_randomWeapon = Array.Empty<GameObject>();
            body.m_randomArmor = Array.Empty<GameObject>();
            body.m_randomShield = Array.Empty<GameObject>();
            body.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            body.m_randomItems = Array.Empty<Humanoid.RandomItem>();

            StripComponent<Player>(clone);
            StripComponent<PlayerController>(clone);
            StripComponent<Talker>(clone);
            StripComponent<Skills>(clone);

            var nview = clone.GetComponent<ZNetView>();
            if (nview != null) nview.m_persistent = true;

            // The `true` argument includes inactive children, so every animator keeps animating
            // even when off screen.
            foreach (var animator in clone.GetComponentsInChildren<Animator>(true))
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            var ai = clone.AddComponent<SettlerAI>();
            ai.m_attackPlayerObjects = false;
            ai.m_alertRange = 20f;
            ai.m_randomMoveRange = 4f;
            ai.m_randomMoveInterval = 8f;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_consumeItems = new List<ItemDrop>(); // eating is ours alone; vanilla would bite at random
            ai.m_smoothMovement = false;
            ai.m_moveMinAngle = 115f;

            return body;
        }

        private static void CopyDeclaredFields(Type declaringType, object from, object to)
        {
            foreach (var field in declaringType.GetFields(DeclaredInstance))
            {
                // Read-only fields are skipped, and a field whose copy throws is logged as a
                // warning while the remaining fields still copy.
                if (field.IsInitOnly) continue;
                try { field.SetValue(to, field.GetValue(from)); }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Hearthfolk: could not copy field " +
                                             declaringType.Name + "." + field.Name + ": " + ex.Message);
                }
            }
        }

        private static void StripComponent<T>(GameObject go) where T : Component
        {
            var component = go.GetComponent<T>();
            // DestroyImmediate removes the component at once, so it is already gone when Convert
            // adds the AI and returns.
            if (component != null) UnityEngine.Object.DestroyImmediate(component);
        }
    }
}
