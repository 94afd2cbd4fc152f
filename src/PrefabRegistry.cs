/*
 * Builds the mod's prefabs by cloning vanilla Valheim prefabs and reshaping them once Jotunn
 * reports that vanilla prefabs are available. The results are a settler character, a hearth piece
 * with a hand-built log frame, four role work banners, a patrol point, a farm marker and two
 * settlement-place markers. It also builds cleanup-only prefabs for retired and legacy buildings.
 * Pieces are registered through CustomPiece and PieceManager, while plain prefabs go through
 * PrefabManager.AddPrefab. Shared helpers pick the first loaded vanilla prefab from a fallback
 * list, borrow a vanilla material, and add primitive or generated-mesh children. Register must run
 * before the event fires, and the handler unsubscribes itself after its first run.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Hearthfolk
{
    /// <summary>
    /// Builds every Hearthfolk prefab once Valheim has populated its own prefab store.
    /// Settler pieces/characters are cloned from vanilla prefabs so no asset bundle or
    /// Unity resource is needed at this stage.
    /// </summary>
    internal static class PrefabRegistry
    {
        /// <summary>
        /// Only subscribes the handler. Nothing is built here, because every builder below needs
        /// the vanilla prefabs that exist only once Jotunn raises OnVanillaPrefabsAvailable.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreatePrefabs;
        }

        /// <summary>
        /// Runs the builders in a fixed order inside one try block. An exception in any builder is
        /// logged and skips every builder after it, but pieces and prefabs already added by earlier
        /// builders stay registered.
        /// </summary>
        private static void CreatePrefabs()
        {
            try
            {
                // Most builders log and return on their own failures, such as a missing base
                // prefab, so a failure inside one normally does not stop the others.
                CreateSettler();
                CreateHearth();
                CreateWorkBanner();
                CreatePatrolPoint();
                CreateFarmMarker();
                CreateSettlementPlaces();

                // Retired shelters stay registered so existing placements can still be removed.
                RegisterRetiredShelter("piece_hf_settler_shelter",
                    new RequirementConfig("Wood", 22, 0, true),
                    new RequirementConfig("DeerHide", 8, 0, true),
                    new RequirementConfig("Resin", 6, 0, true));
                RegisterRetiredShelter("piece_hf_settler_lodge",
                    new RequirementConfig("Wood", 70, 0, true),
                    new RequirementConfig("FineWood", 25, 0, true),
                    new RequirementConfig("Stone", 20, 0, true),
                    new RequirementConfig("DeerHide", 12, 0, true),
                    new RequirementConfig("Resin", 14, 0, true));

                RegisterLegacyBuildingCleanup("piece_hf_sawmill", "piece_workbench");
                RegisterLegacyBuildingCleanup("piece_hf_mine", "piece_stonecutter");
                RegisterLegacyBuildingCleanup("piece_hf_barracks", "piece_banner03");
            }
            catch (Exception ex)
            {
                Logger.LogError("Hearthfolk: prefab registration failed: " + ex);
            }
            finally
            {
                // Removing the handler in finally happens whether or not registration threw, so
                // later raises of the event do not build the prefabs a second time.
                PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;
            }
        }

        // ----- Settler character ------------------------------------------------------

        private static void CreateSettler()
        {
            // Clone the human player prefab: it already carries a humanoid rig, animator,
            // footsteps and inventory.
            GameObject settler = PrefabManager.Instance.CreateClonedPrefab("hf_settler", "Player");
            // A null clone means nothing is registered under "hf_settler" and the components below
            // are never added.
            if (settler == null)
            {
                Logger.LogError("Hearthfolk: could not clone the settler base prefab; settlers are disabled.");
                return;
            }

            // The converted Humanoid is only checked for null here. On null, the clone is
            // destroyed at once so that no partly converted prefab is left behind or registered.
            Humanoid converted = SettlerConversion.Convert(settler);
            if (converted == null)
            {
                UnityEngine.Object.DestroyImmediate(settler);
                return;
            }

            // The components are added before AddPrefab, so every instance spawned from the
            // registered prefab already carries them.
            settler.AddComponent<SettlerController>();
            settler.AddComponent<SettlerInventory>();
            PrefabManager.Instance.AddPrefab(settler);

            Logger.LogInfo("Hearthfolk: settler prefab registered.");
        }

        // ----- Pieces -----------------------------------------------------------------

        private static void CreateHearth()
        {
            // LoadHearthIcon can return null when the embedded resource is missing or has the
            // wrong size, in which case the piece is configured with a null Icon.
            PieceConfig config = new PieceConfig
            {
                Name = "$piece_hf_hearth",
                Description = "$piece_hf_hearth_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Icon = LoadHearthIcon(),
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 20, 0, true),
                    new RequirementConfig("Stone", 10, 0, true)
                }
            };

            // The base is resolved after the config is built. When none of the three candidates is
            // loaded, the hearth is not registered at all.
            string basePrefab = ResolveHearthBasePrefab();
            if (string.IsNullOrEmpty(basePrefab))
            {
                Logger.LogError("Hearthfolk: no compatible vanilla hearth base prefab was found.");
                return;
            }

            CustomPiece piece = new CustomPiece("piece_hf_exiles_hearth", basePrefab, config);
            GameObject prefab = piece.PiecePrefab;
            if (prefab == null)
            {
                Logger.LogError("Hearthfolk: could not build the hearth piece.");
                return;
            }
            // A separate child root lifted 0.1 holds the log frame, so the frame can be moved as a
            // group without shifting the copied fire visuals or the base prefab's colliders.
            GameObject visualRoot = new GameObject("hf_hearth_visual_root");
            visualRoot.layer = prefab.layer;
            visualRoot.transform.SetParent(prefab.transform, false);
            visualRoot.transform.localPosition = new Vector3(0f, 0.1f, 0f);

            // The vanilla fire script is removed below; its flame objects are kept as visuals.
            foreach (Fireplace fireplace in prefab.GetComponentsInChildren<Fireplace>(true))
            {
                if (fireplace.m_enabledObject != null)
                {
                    // Jotunn/Valheim may synchronously assign and disable this object while
                    // preparing the clone. Re-enable it because the placed piece owns it.
                    fireplace.m_enabledObject.SetActive(true);
                }
                // The high-detail flame object is forced on and the low-detail one off. After the
                // Fireplace below is destroyed, nothing in this method switches them again.
                if (fireplace.m_enabledObjectHigh != null)
                {
                    fireplace.m_enabledObjectHigh.SetActive(true);
                }
                if (fireplace.m_enabledObjectLow != null)
                {
                    fireplace.m_enabledObjectLow.SetActive(false);
                }
                // The cooking brazier has a deliberately high mesh. Keep the circular base on
                // the ground, but raise the mounted flame to bowl height.
                float flameLift = basePrefab == "piece_brazierfloor01" ? 0.32f : 0f;
                // flameLift is 0.32 only when the base is the brazier; for fire_pit or
                // piece_workbench it is 0 and this loop moves nothing. With the brazier, a flame
                // object at world y 0.5 ends at 0.82.
                foreach (GameObject flame in new[] { fireplace.m_enabledObject, fireplace.m_enabledObjectHigh, fireplace.m_enabledObjectLow })
                {
                    if (flame != null && flameLift > 0f)
                    {
                        flame.transform.position += Vector3.up * flameLift;
                    }
                }
                // The flame fields are read above, before this line, because the Fireplace
                // component holding those references is gone afterwards.
                UnityEngine.Object.DestroyImmediate(fireplace);
            }
            // The true argument includes inactive children, so Aoe components anywhere in the
            // copied hierarchy are removed as well.
            foreach (Aoe aoe in prefab.GetComponentsInChildren<Aoe>(true))
            {
                UnityEngine.Object.DestroyImmediate(aoe);
            }

            // These flags are set only when the clone has a Piece component; otherwise the
            // placement rules copied from the base prefab stay as they are.
            Piece pieceComponent = prefab.GetComponent<Piece>();
            if (pieceComponent != null)
            {
                pieceComponent.m_clipEverything = true;
                pieceComponent.m_groundOnly = true;
            }

            // ExilesHearth is attached after the vanilla Fireplace and Aoe scripts have been
            // removed, so the root no longer carries them alongside it.
            prefab.AddComponent<ExilesHearth>();

            // A warm, tentish hearth: no forge block, anvil, annex or spires.
            AddHearthModel(visualRoot);
            // The interaction volume and the lights are attached to the prefab root, not to
            // visualRoot, so they do not take visualRoot's 0.1 offset.
            AddHearthInteractionVolume(prefab);
            TameHearthLights(prefab);
            // Registration comes last so the piece is added only with its fully edited prefab.
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Checks the candidates in order and returns the first one that GetPrefab finds, logging
        /// the choice. It returns null when none is loaded, and CreateHearth then skips the hearth.
        /// piece_workbench is the last resort.
        /// </summary>
        private static string ResolveHearthBasePrefab()
        {
            // The standard hammer-built Fire Pit is preferred. The cooking brazier remains
            // a visually-compatible fallback.
            foreach (string candidate in new[] { "fire_pit", "piece_brazierfloor01", "piece_workbench" })
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    Logger.LogInfo("Hearthfolk: using " + candidate + " as hearth base prefab.");
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// All four banners cost 10 Wood plus one role-specific item. Miner, forager and hunter
        /// pick their visual through a fallback list ending at piece_banner01. The lumberjack
        /// passes piece_banner01 by name without an availability check.
        /// </summary>
        private static void CreateWorkBanner()
        {
            CreateRoleWorkBanner(SettlerRole.Lumberjack, "piece_hf_lumber_banner", "piece_banner01",
                "$piece_hf_lumber_banner", "$piece_hf_lumber_banner_desc",
                new RequirementConfig("Wood", 10, 0, true),
                new RequirementConfig("Coal", 2, 0, true));
            // ResolveAvailablePrefab may return null; the first check in CreateRoleWorkBanner then
            // skips only this banner.
            CreateRoleWorkBanner(SettlerRole.Miner, "piece_hf_miner_banner",
                ResolveAvailablePrefab("piece_banner05", "piece_banner04", "piece_banner02", "piece_banner01"),
                "$piece_hf_miner_banner", "$piece_hf_miner_banner_desc",
                new RequirementConfig("Wood", 10, 0, true),
                new RequirementConfig("Stone", 4, 0, true));
            CreateRoleWorkBanner(SettlerRole.Forager, "piece_hf_forager_banner",
                ResolveAvailablePrefab("piece_banner07", "piece_banner06", "piece_banner03", "piece_banner01"),
                "$piece_hf_forager_banner", "$piece_hf_forager_banner_desc",
                new RequirementConfig("Wood", 10, 0, true),
                new RequirementConfig("Resin", 2, 0, true));
            CreateRoleWorkBanner(SettlerRole.Hunter, "piece_hf_hunter_banner",
                ResolveAvailablePrefab("piece_banner09", "piece_banner08", "piece_banner04", "piece_banner01"),
                "$piece_hf_hunter_banner", "$piece_hf_hunter_banner_desc",
                new RequirementConfig("Wood", 10, 0, true),
                new RequirementConfig("LeatherScraps", 2, 0, true));
        }

        /// <summary>
        /// The banner visual prefab supplies only the canvas material; the placed piece is cloned
        /// from a pole base. The steps are: check the visual, resolve the pole base, build the
        /// CustomPiece, rebuild its visuals and placement rules, attach a WorkBanner configured for
        /// the role, and register it.
        /// </summary>
        private static void CreateRoleWorkBanner(SettlerRole role, string prefabName,
            string bannerVisualPrefab, string name, string description, params RequirementConfig[] requirements)
        {
            if (string.IsNullOrEmpty(bannerVisualPrefab))
            {
                Logger.LogError("Hearthfolk: no vanilla banner is available for " + role + ".");
                return;
            }

            // Build directly on the ground from a simple pole base.
            string basePrefab = ResolveAvailablePrefab("wood_pole2", "wood_pole", "piece_workbench");
            // If none of the pole candidates or the workbench is loaded, this role's banner is
            // skipped.
            if (string.IsNullOrEmpty(basePrefab))
            {
                Logger.LogError("Hearthfolk: no ground placement base is available for " + role + ".");
                return;
            }

            PieceConfig config = new PieceConfig
            {
                Name = name,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = requirements
            };

            CustomPiece piece = new CustomPiece(prefabName, basePrefab, config);
            GameObject prefab = piece.PiecePrefab;
            if (prefab == null)
            {
                Logger.LogError("Hearthfolk: could not build the " + role + " work banner.");
                return;
            }

            // Visual and placement changes happen before the controller is attached and before
            // AddPiece, so the registered prefab already has its final frame.
            PrepareGroundWorkBanner(prefab, role, bannerVisualPrefab);
            WorkBanner controller = prefab.AddComponent<WorkBanner>();
            // The role is applied on the prefab's component, so placed instances are created with
            // it already configured.
            controller.Configure(role);
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Returns the first candidate, in argument order, that resolves to a loaded prefab, or
        /// null when none does, including for an empty list. Example: if piece_banner05 is missing
        /// but piece_banner04 exists, "piece_banner04" is returned.
        /// </summary>
        private static string ResolveAvailablePrefab(params string[] candidates)
        {
            return candidates.FirstOrDefault(
                candidate => PrefabManager.Instance.GetPrefab(candidate) != null);
        }

        /// <summary>
        /// Hides the pole clone's copied renderers and colliders, and sets its ground-placement
        /// flags. It then builds a new frame: one box collider, a post, a crossbar, a rotated cap
        /// and a five-point canvas panel using the vanilla banner's material.
        /// </summary>
        private static void PrepareGroundWorkBanner(GameObject prefab, SettlerRole role, string bannerVisualPrefab)
        {
            // Renderers are gathered before the frame exists, so the loop below hides only the
            // copied ones and not the new frame's.
            Renderer[] existingRenderers = prefab.GetComponentsInChildren<Renderer>(true);
            // This takes the first non-null material with a shader from any renderer of the banner
            // prefab. It is null when the prefab is not loaded or has no such material, and the
            // canvas MeshRenderer then gets a null material.
            Material canvasMaterial = PrefabManager.Instance.GetPrefab(bannerVisualPrefab)?
                .GetComponentsInChildren<Renderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(material => material != null && material.shader != null);
            // Deliberately ordinary log material.
            Material poleMaterial = FindVanillaMaterial(
                "wood_pole2", "wood_pole", "wood_beam", "piece_workbench");

            // Hide the copied pole's own renderers and colliders; the frame below replaces them.
            foreach (Renderer renderer in existingRenderers)
            {
                renderer.enabled = false;
            }
            // This collection also runs before the frame is built. In the frame, every visual
            // below drops its collider, so the BoxCollider added there is the only collider the
            // frame adds.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            Piece placement = prefab.GetComponent<Piece>();
            if (placement != null)
            {
                // They must function away from a Workbench, portable level or another station.
                placement.m_craftingStation = null;
                // Native ground-piece rule: this prevents them being treated as walls or
                // furniture.
                placement.m_groundOnly = true;
                placement.m_groundPiece = true;
                placement.m_noInWater = true;
                placement.m_allowAltGroundPlacement = false;
                placement.m_clipGround = true;
                placement.m_noClipping = true;
                placement.m_clipEverything = true;
                Logger.LogInfo("Hearthfolk: " + role + " banner placement configured " +
                    "(base=" + prefab.name + ", station=none, groundOnly=" + placement.m_groundOnly +
                    ", groundPiece=" + placement.m_groundPiece + ", clipGround=" + placement.m_clipGround +
                    ", clipEverything=" + placement.m_clipEverything + ").");
            }

            // The name is built from the role, for example Lumberjack gives
            // "hf_lumberjack_banner_ground_frame".
            GameObject frame = new GameObject("hf_" + role.ToString().ToLowerInvariant() + "_banner_ground_frame");
            frame.layer = prefab.layer;
            frame.transform.SetParent(prefab.transform, false);
            // The box is centred 1.58 up with a height of 2.76, so it spans y 0.20 to 2.96, x
            // ±0.91 and z ±0.12. This covers the canvas (x ±0.78, y 0.40 to 2.77) and most of the
            // post.
            BoxCollider bannerCollider = frame.AddComponent<BoxCollider>();
            bannerCollider.center = new Vector3(0f, 1.58f, 0f);
            bannerCollider.size = new Vector3(1.82f, 2.76f, 0.24f);

            // The post runs from 0.12 below the base to 3.03. AddBeamBetween turns this into a
            // cylinder centred at y 1.455 with a Y scale of 1.575.
            AddBeamBetween(frame, "hf_banner_ground_post",
                new Vector3(0f, -0.12f, 0.08f), new Vector3(0f, 3.03f, 0.08f), 0.115f, poleMaterial);
            // The crossbar lies flat at y 2.91 and is 1.88 long, so its cylinder gets a Y scale of
            // 0.94.
            AddBeamBetween(frame, "hf_banner_crossbar_top",
                new Vector3(-0.94f, 2.91f, -0.02f), new Vector3(0.94f, 2.91f, -0.02f), 0.090f, poleMaterial);
            // The cap cube sits at 3.09, just above the post's top end, and is turned 45 degrees
            // about Y. Its collider is removed.
            AddPrimitiveVisual(frame, "hf_banner_post_cap", PrimitiveType.Cube, new Vector3(0f, 3.09f, 0.08f),
                Quaternion.Euler(0f, 45f, 0f), new Vector3(0.14f, 0.14f, 0.14f), poleMaterial, false);

            // The canvas is a pentagon: a rectangle from y 2.77 down to 0.82, closed by a point at
            // (0, 0.40), all in the plane z = -0.075. A uvScale of one maps its bounding box onto
            // 0 to 1.
            AddTentPanel(frame, "hf_banner_pointed_canvas", new[]
            {
                new Vector3(-0.78f, 2.77f, -0.075f), new Vector3(0.78f, 2.77f, -0.075f),
                new Vector3(0.78f, 0.82f, -0.075f), new Vector3(0f, 0.40f, -0.075f), new Vector3(-0.78f, 0.82f, -0.075f)
            }, canvasMaterial, false, Vector2.one);
        }

        /// <summary>
        /// The patrol point is cloned straight from piece_banner02 with no availability check and
        /// shrunk to 0.6 scale.
        /// </summary>
        private static void CreatePatrolPoint()
        {
            PieceConfig config = new PieceConfig
            {
                Name = "$piece_hf_patrol_point",
                Description = "$piece_hf_patrol_point_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                // Lighter than the vanilla banner: meant to be planted as a small flag at range.
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 2, 0, true),
                    new RequirementConfig("Resin", 1, 0, true)
                }
            };

            CustomPiece piece = new CustomPiece("piece_hf_patrol_point", "piece_banner02", config);
            if (piece.PiecePrefab == null)
            {
                Logger.LogError("Hearthfolk: could not build the patrol point.");
                return;
            }
            // Scaling the root scales every child, including its colliders, by the same factor.
            piece.PiecePrefab.transform.localScale = Vector3.one * 0.6f;
            piece.PiecePrefab.AddComponent<PatrolPoint>();
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Same pattern as the patrol point, cloned from piece_banner03 at 0.55 scale.
        /// </summary>
        private static void CreateFarmMarker()
        {
            PieceConfig config = new PieceConfig
            {
                Name = "$piece_hf_farm_marker",
                Description = "$piece_hf_farm_marker_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 4, 0, true),
                    new RequirementConfig("Resin", 1, 0, true)
                }
            };

            CustomPiece piece = new CustomPiece("piece_hf_farm_marker", "piece_banner03", config);
            if (piece.PiecePrefab == null)
            {
                Logger.LogError("Hearthfolk: could not build the farm marker.");
                return;
            }
            piece.PiecePrefab.transform.localScale = Vector3.one * 0.55f;
            piece.PiecePrefab.AddComponent<FarmMarker>();
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// The home area uses piece_banner02 by name. The gathering spot falls back through
        /// banner04, banner03 and banner02, and is skipped if none is loaded.
        /// </summary>
        private static void CreateSettlementPlaces()
        {
            CreateSettlementPlace(SettlementPlaceType.HomeArea, "piece_hf_home_area",
                "piece_banner02", "$piece_hf_home_area", "$piece_hf_home_area_desc",
                new RequirementConfig("Wood", 4, 0, true), new RequirementConfig("DeerHide", 1, 0, true));
            CreateSettlementPlace(SettlementPlaceType.GatheringSpot, "piece_hf_gathering_spot",
                ResolveAvailablePrefab("piece_banner04", "piece_banner03", "piece_banner02"),
                "$piece_hf_gathering_spot", "$piece_hf_gathering_spot_desc",
                new RequirementConfig("Wood", 4, 0, true), new RequirementConfig("Resin", 1, 0, true));
        }

        /// <summary>
        /// A shared builder for both place markers. It rejects a null or empty base, builds the
        /// piece, scales it to 0.58, attaches a SettlementPlaceMarker configured with the type, and
        /// registers it.
        /// </summary>
        private static void CreateSettlementPlace(SettlementPlaceType type, string prefabName,
            string basePrefab, string name, string description, params RequirementConfig[] requirements)
        {
            if (string.IsNullOrEmpty(basePrefab))
            {
                Logger.LogError("Hearthfolk: no base prefab is available for " + type + ".");
                return;
            }
            PieceConfig config = new PieceConfig
            {
                Name = name,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = requirements
            };
            CustomPiece piece = new CustomPiece(prefabName, basePrefab, config);
            if (piece.PiecePrefab == null)
            {
                Logger.LogError("Hearthfolk: could not build the " + type + " marker.");
                return;
            }
            piece.PiecePrefab.transform.localScale = Vector3.one * 0.58f;
            piece.PiecePrefab.AddComponent<SettlementPlaceMarker>().Configure(type);
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Clones "bed" under the retired name and turns the refund configs into Piece.Requirement
        /// entries that can be recovered. It disables the Piece, adds LegacyBuildingCleanup with
        /// refunds on, and registers the result as a plain prefab rather than through PieceManager.
        /// </summary>
        private static void RegisterRetiredShelter(string prefabName, params RequirementConfig[] refund)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, "bed");
            if (prefab == null)
            {
                Logger.LogWarning("Hearthfolk: could not register cleanup for " + prefabName + ".");
                return;
            }

            // The piece remains only so existing placements can be removed with a refund.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                // Filtering after the Select means an item that cannot be resolved to an ItemDrop
                // shrinks the list instead of leaving a null m_resItem in it. For example, the
                // shelter's three entries become two if one item prefab is missing.
                piece.m_resources = refund
                    .Select(requirement => new Piece.Requirement
                    {
                        m_resItem = PrefabManager.Instance.GetPrefab(requirement.Item)?.GetComponent<ItemDrop>(),
                        m_amount = requirement.Amount,
                        m_recover = true
                    })
                    .Where(requirement => requirement.m_resItem != null)
                    .ToArray();
                // Consumed old blueprints are intentionally non-constructible.
                piece.enabled = false;
            }
            // RefundOnRemoval is set only for these retired shelters; the legacy buildings below
            // leave it unset here.
            prefab.AddComponent<LegacyBuildingCleanup>().RefundOnRemoval = true;
            // AddPrefab makes the clone known by name without adding it to any piece table from
            // this code.
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// Clones the named vanilla station under the legacy name, disables its Piece, and gives it
        /// a private 6 by 4 (24-slot) container styled like the wood chest. It then adds
        /// LegacyBuildingCleanup and registers the result as a plain prefab.
        /// </summary>
        private static void RegisterLegacyBuildingCleanup(string prefabName, string basePrefab)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, basePrefab);
            if (prefab == null)
            {
                Logger.LogWarning("Hearthfolk: could not register cleanup for " + prefabName + ".");
                return;
            }

            // Existing placed pieces must remain removable, but old blueprints must not be
            // constructible.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.enabled = false;
            }

            // The container is added to the clone whether or not the base prefab already had one.
            Container container = prefab.AddComponent<Container>();
            container.m_name = "$hf_legacy_building_storage";
            container.m_width = 6;
            container.m_height = 4;
            container.m_privacy = Container.PrivacySetting.Private;
            container.m_checkGuardStone = false;
            // If the wood chest is not loaded, the container keeps its default background, loot
            // prefab and open and close effects.
            Container woodChest = PrefabManager.Instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
            if (woodChest != null)
            {
                // Reference the native wood-chest container presentation.
                container.m_bkg = woodChest.m_bkg;
                container.m_destroyedLootPrefab = woodChest.m_destroyedLootPrefab;
                container.m_openEffects = woodChest.m_openEffects;
                container.m_closeEffects = woodChest.m_closeEffects;
            }
            prefab.AddComponent<LegacyBuildingCleanup>();
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// Unity's primitive cylinder is 2 units tall at scale 1. With a Y scale of 1.15, each post
        /// is 2.3 tall and, centred at 1.15, spans 0 to 2.3 inside visualRoot before its 2-degree
        /// tilt. The posts and crossbeam keep their colliders.
        /// </summary>
        private static void AddHearthModel(GameObject visualRoot)
        {
            // Two slightly leaning posts carry a horizontal crossbeam.
            Material poleMaterial = FindVanillaMaterial(
                "wood_pole2", "wood_pole", "wood_beam", "Wood", "piece_workbench");

            AddPrimitiveVisual(visualRoot, "hf_hearth_post_left", PrimitiveType.Cylinder,
                new Vector3(-1.38f, 1.15f, 0.12f), Quaternion.Euler(0f, 0f, -2f),
                new Vector3(0.16f, 1.15f, 0.16f), poleMaterial, true);
            AddPrimitiveVisual(visualRoot, "hf_hearth_post_right", PrimitiveType.Cylinder,
                new Vector3(1.38f, 1.15f, 0.12f), Quaternion.Euler(0f, 0f, 2f),
                new Vector3(0.16f, 1.15f, 0.16f), poleMaterial, true);
            // The crossbeam is turned 90 degrees about Z so it lies along X. A Y scale of 1.58
            // gives a length of 3.16, overhanging the posts at ±1.38 by 0.2 on each side.
            AddPrimitiveVisual(visualRoot, "hf_hearth_crossbeam", PrimitiveType.Cylinder,
                new Vector3(0f, 2.28f, 0.12f), Quaternion.Euler(0f, 0f, 90f),
                new Vector3(0.18f, 1.58f, 0.18f), poleMaterial, true);

            // Braces between the posts and the beam's underside.
            AddBeamBetween(visualRoot, "hf_hearth_brace_left", new Vector3(-1.30f, 1.88f, 0.12f), new Vector3(-0.88f, 2.25f, 0.12f), 0.085f, poleMaterial);
            // Each brace runs from a post at y 1.88 up and inward to the beam's underside at 2.25.
            // Made through AddBeamBetween, the braces have no collider.
            AddBeamBetween(visualRoot, "hf_hearth_brace_right", new Vector3(1.30f, 1.88f, 0.12f), new Vector3(0.88f, 2.25f, 0.12f), 0.085f, poleMaterial);
        }

        /// <summary>
        /// Builds a flat, two-sided polygon mesh. It finds a normal, maps UVs from the two widest
        /// bounding-box axes, duplicates the vertices for a back face with the opposite normal and
        /// winding, and fan-triangulates from point 0. The fan covers the shape only when every
        /// point can be joined to point 0 inside it, as with convex shapes. Fewer than three points
        /// adds nothing.
        /// </summary>
        private static void AddTentPanel(GameObject parent, string name,
            Vector3[] points, Material material, bool collision, Vector2 uvScale)
        {
            if (points == null || points.Length < 3)
            {
                return;
            }

            int count = points.Length;
            Vector3[] vertices = new Vector3[count * 2];
            Vector3[] normals = new Vector3[count * 2];
            Vector2[] uvs = new Vector2[count * 2];
            Vector3 normal = Vector3.zero;
            // Searches the fan from point 0 for the first non-degenerate triangle. For the banner
            // canvas, (1.56,0,0) crossed with (1.56,-1.95,0) gives (0,0,-3.04), which normalizes
            // to (0,0,-1).
            for (int i = 1; i < count - 1 && normal.sqrMagnitude < 0.0000001f; ++i)
            {
                normal = Vector3.Cross(points[i] - points[0], points[i + 1] - points[0]);
            }
            // If every tested triangle is degenerate, for example all points are collinear, the
            // normal falls back to Vector3.up.
            normal = normal.sqrMagnitude > 0.0000001f ? normal.normalized : Vector3.up;

            Vector3 min = points[0];
            Vector3 max = points[0];
            for (int i = 1; i < count; ++i)
            {
                min = Vector3.Min(min, points[i]);
                max = Vector3.Max(max, points[i]);
            }
            Vector3 extent = max - min;
            int projectedA;
            int projectedB;
            // The axis with the largest extent becomes U and the next largest becomes V. For the
            // canvas, the extents are x 1.56, y 2.37 and z 0, so U follows y and V follows x.
            if (extent.x >= extent.y && extent.x >= extent.z)
            {
                projectedA = 0;
                projectedB = extent.z >= extent.y ? 2 : 1;
            }
            else if (extent.y >= extent.x && extent.y >= extent.z)
            {
                projectedA = 1;
                projectedB = extent.z >= extent.x ? 2 : 0;
            }
            else
            {
                projectedA = 2;
                projectedB = extent.x >= extent.y ? 0 : 1;
            }
            float aMin = AxisValue(min, projectedA);
            float bMin = AxisValue(min, projectedB);
            // The 0.001 floor prevents a division by zero when the points share a value on the
            // chosen axis.
            float aRange = Mathf.Max(0.001f, AxisValue(max, projectedA) - aMin);
            float bRange = Mathf.Max(0.001f, AxisValue(max, projectedB) - bMin);

            // Front vertices occupy indices 0 to count-1 and back vertices count to 2*count-1.
            // Both halves have the same positions and UVs but opposite normals.
            for (int i = 0; i < count; ++i)
            {
                vertices[i] = points[i];
                vertices[i + count] = points[i];
                normals[i] = normal;
                normals[i + count] = -normal;
                Vector2 uv = new Vector2(
                    (AxisValue(points[i], projectedA) - aMin) / aRange * uvScale.x,
                    (AxisValue(points[i], projectedB) - bMin) / bRange * uvScale.y);
                uvs[i] = uv;
                uvs[i + count] = uv;
            }

            // Each side has count-2 fan triangles of 3 indices, and there are two sides. A
            // pentagon therefore needs 18 indices.
            int[] triangles = new int[(count - 2) * 6];
            int cursor = 0;
            for (int i = 1; i < count - 1; ++i)
            {
                triangles[cursor++] = 0;
                triangles[cursor++] = i;
                triangles[cursor++] = i + 1;
                // The back triangle lists i+1 before i, reversing the winding so it faces the same
                // way as the negated normal.
                triangles[cursor++] = count;
                triangles[cursor++] = count + i + 1;
                triangles[cursor++] = count + i;
            }

            Mesh mesh = new Mesh
            {
                name = name + "_mesh",
                vertices = vertices,
                normals = normals,
                uv = uvs,
                triangles = triangles
            };
            // Bounds are computed from the final vertices. Tangents use the normals and UVs
            // already assigned above.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            GameObject panel = new GameObject(name);
            panel.layer = parent.layer;
            panel.transform.SetParent(parent.transform, false);
            panel.AddComponent<MeshFilter>().sharedMesh = mesh;
            panel.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The collider reuses the same two-sided mesh as the renderer.
            if (collision)
            {
                panel.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
        }

        /// <summary>
        /// Index 0 returns x and 1 returns y; any other index returns z.
        /// </summary>
        private static float AxisValue(Vector3 value, int axis)
        {
            switch (axis)
            {
                case 0: return value.x;
                case 1: return value.y;
                default: return value.z;
            }
        }

        /// <summary>
        /// Tries the prefabs in order. For each loaded one, it searches the renderers under
        /// WearNTear.m_new when present, otherwise under the whole prefab, and returns the first
        /// non-null material with a shader. It returns null with a warning when none is found.
        /// </summary>
        private static Material FindVanillaMaterial(params string[] prefabNames)
        {
            foreach (string prefabName in prefabNames)
            {
                GameObject original = PrefabManager.Instance.GetPrefab(prefabName);
                if (original == null)
                {
                    continue;
                }

                // Several structural logs keep their material on the WearNTear "new" state
                // object rather than the first renderer in the prefab hierarchy.
                WearNTear wearNTear = original.GetComponent<WearNTear>();
                Material material = (wearNTear != null && wearNTear.m_new != null
                        ? wearNTear.m_new : original)
                    .GetComponentsInChildren<Renderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .FirstOrDefault(candidate => candidate != null && candidate.shader != null);
                if (material != null)
                {
                    return material;
                }
            }

            Logger.LogWarning("Hearthfolk: no usable vanilla material found among: " +
                string.Join(", ", prefabNames) + ". Keeping Unity's primitive material.");
            return null;
        }

        /// <summary>
        /// CreatePrimitive supplies a renderer and a matching collider. The material is replaced
        /// only when one is given, otherwise Unity's default stays. The collider is destroyed
        /// immediately unless keepCollider is true.
        /// </summary>
        private static void AddPrimitiveVisual(GameObject parent, string name,
            PrimitiveType type, Vector3 position, Quaternion rotation, Vector3 scale,
            Material material, bool keepCollider)
        {
            GameObject visual = GameObject.CreatePrimitive(type);
            visual.name = name;
            visual.layer = parent.layer;
            visual.transform.SetParent(parent.transform, false);
            visual.transform.localPosition = position;
            visual.transform.localRotation = rotation;
            visual.transform.localScale = scale;

            Renderer renderer = visual.GetComponent<Renderer>();
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }

            if (!keepCollider)
            {
                Collider collider = visual.GetComponent<Collider>();
                if (collider != null)
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
            }
        }

        /// <summary>
        /// A primitive cylinder stretched between two points as a log, without a collider.
        /// </summary>
        private static void AddBeamBetween(GameObject parent, string name, Vector3 start,
            Vector3 end, float radius, Material material)
        {
            // Example: start (0,0,0) and end (0,2,0) give a centre of (0,1,0) and a Y scale of 1,
            // so the cylinder covers exactly 0 to 2. The radius argument becomes the X and Z scale
            // directly.
            Vector3 delta = end - start;
            // Primitive cylinders already span ±1 local unit on Y.
            AddPrimitiveVisual(parent, name, PrimitiveType.Cylinder, (start + end) * 0.5f,
                Quaternion.FromToRotation(Vector3.up, delta.normalized),
                new Vector3(radius, delta.magnitude * 0.5f, radius), material, false);
        }

        /// <summary>
        /// Adds a trigger box 3.2 wide, 2.5 tall and 1.6 deep, centred 1.15 up, so it spans y -0.1
        /// to 2.4 around the frame. As a trigger it does not block movement. HearthInteractionProxy
        /// sits on the same object.
        /// </summary>
        private static void AddHearthInteractionVolume(GameObject prefab)
        {
            GameObject proxy = new GameObject("hf_hearth_interaction");
            proxy.layer = prefab.layer;
            proxy.transform.SetParent(prefab.transform, false);
            proxy.transform.localPosition = new Vector3(0f, 1.15f, 0f);

            BoxCollider trigger = proxy.AddComponent<BoxCollider>();
            trigger.size = new Vector3(3.2f, 2.5f, 1.6f);
            trigger.isTrigger = true;

            proxy.AddComponent<HearthInteractionProxy>();
        }

        /// <summary>
        /// Reads the whole embedded resource into a buffer and accepts only exactly 256 × 256 × 4 =
        /// 262144 bytes. That is the size of raw RGBA32 pixels for a 256-pixel square with no
        /// header. Any other size returns null with a warning.
        /// </summary>
        private static Sprite LoadHearthIcon()
        {
            using (Stream stream = typeof(PrefabRegistry).Assembly.GetManifestResourceStream(
                "Hearthfolk.ExilesHearthIcon.rgba"))
            {
                if (stream == null)
                {
                    Logger.LogWarning("Hearthfolk: embedded icon Hearthfolk.ExilesHearthIcon.rgba not found.");
                    return null;
                }

                byte[] pixels = new byte[stream.Length];
                int offset = 0;
                // The loop repeats because Stream.Read may return fewer bytes than requested. A
                // result of zero or less ends it early.
                while (offset < pixels.Length)
                {
                    int read = stream.Read(pixels, offset, pixels.Length - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }

                if (pixels.Length != 256 * 256 * 4)
                {
                    Logger.LogWarning("Hearthfolk: embedded hearth icon has an invalid size (" +
                        pixels.Length + ").");
                    return null;
                }

                Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false)
                {
                    name = "hf_exiles_hearth_icon"
                };
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // LoadRawTextureData needs the byte count to match the texture's size and format,
                // which the length check above guarantees.
                texture.LoadRawTextureData(pixels);
                // Uploads without regenerating mipmaps and marks the texture no longer readable,
                // so its CPU-side copy is released.
                texture.Apply(false, true);
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                return Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        /// <summary>
        /// Caps every light in the prefab, including inactive ones, at intensity 0.42 and range 4,
        /// and turns off shadows. Example: a light at intensity 1.5 and range 10 becomes 0.42 and
        /// 4, while one at 0.3 keeps 0.3. With no lights, it adds one orange point light with these
        /// values.
        /// </summary>
        private static void TameHearthLights(GameObject prefab)
        {
            Light[] lights = prefab.GetComponentsInChildren<Light>(true);
            if (lights.Length == 0)
            {
                GameObject lightObject = new GameObject("hf_hearth_light");
                lightObject.transform.SetParent(prefab.transform, false);
                lightObject.transform.localPosition = new Vector3(0f, 0.65f, 0f);
                Light source = lightObject.AddComponent<Light>();
                source.type = LightType.Point;
                source.color = new Color(1f, 0.52f, 0.22f);
                source.intensity = 0.42f;
                source.range = 4f;
                source.shadows = LightShadows.None;
                return;
            }

            foreach (Light light in lights)
            {
                light.intensity = Mathf.Min(light.intensity, 0.42f);
                light.range = Mathf.Min(light.range, 4f);
                light.shadows = LightShadows.None;
            }
        }
    }
}
