/*
 * Checks what the plug-in's start, run once by WorldTest, leaves in the game. That covers
 * registered pieces, the cleanup component on old building prefabs, the settler prefab's
 * components, config defaults, the published English words and the applied Harmony patches. The
 * second test loads a separate copy of the DLL with no lang folder beside it. It calls its private
 * loader through reflection to see the embedded English used instead.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using Hearthfolk;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class StartTests : WorldTest
{
    [Fact]
    public void StartRegistersPiecesWordsAndPatches()
    {
        string[] pieces =
        {
            "piece_hf_exiles_hearth", "piece_hf_lumber_banner", "piece_hf_miner_banner", "piece_hf_forager_banner",
            "piece_hf_hunter_banner", "piece_hf_patrol_point", "piece_hf_farm_marker", "piece_hf_home_area", "piece_hf_gathering_spot"
        };
        foreach (var name in pieces) Assert.NotNull(PieceManager.Instance.GetPiece(name));
        // These building prefabs stay registered in the scene, each with a LegacyBuildingCleanup
        // component.
        foreach (var name in new[] { "piece_hf_settler_shelter", "piece_hf_settler_lodge", "piece_hf_sawmill", "piece_hf_mine", "piece_hf_barracks" })
            Assert.NotNull(ZNetScene.instance.GetPrefab(name).GetComponent<LegacyBuildingCleanup>());
        // Passing true counts the interaction proxy even when its child object is inactive.
        Assert.NotNull(PieceManager.Instance.GetPiece("piece_hf_exiles_hearth").PiecePrefab.GetComponentInChildren<HearthInteractionProxy>(true));

        var settler = ZNetScene.instance.GetPrefab("hf_settler");
        Assert.Null(settler.GetComponent<Player>());
        Assert.NotNull(settler.GetComponent<SettlerBody>());
        Assert.NotNull(settler.GetComponent<SettlerAI>());
        Assert.NotNull(settler.GetComponent<SettlerController>());
        Assert.NotNull(settler.GetComponent<SettlerInventory>());

        // Config bound with defaults, English published into the game's word list.
        Assert.Equal(30f, HfConfig.WorkRadius.Value);
        Assert.Equal("English", HearthfolkLocalization.Language);
        var english = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(HearthfolkPlugin).Assembly.Location), "lang", "English.json"));
        // The file text must contain the key and the game's localized value in the form "key":
        // "value", with one space after the colon.
        Assert.Contains("\"piece_hf_hearth\": \"" + Localization.instance.Localize("$piece_hf_hearth") + "\"", english);

        // Every patch class is applied.
        var patchClasses = typeof(HearthfolkPlugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes<HarmonyLib.HarmonyPatch>().Any());
        Assert.Equal(patchClasses, HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("evrorio.hearthfolk")));
        // A patched game method runs the plug-in's patch: a player's chest shows the sort hint.
        var chest = Build("piece_chest_wood", new Vector3(3f, 0f, 0f)).GetComponent<Container>();
        // Build makes the player the chest's creator, and its hover text ends with the sort hint.
        Assert.EndsWith(Localization.instance.Localize("$hf_chest_sort_hover"), chest.GetHoverText());
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void WithoutTheLangFolderTheEmbeddedEnglishIsUsed()
    {
        // A copy of the DLL alone, loaded on its own, has no lang folder beside it.
        var dir = Directory.CreateTempSubdirectory("hearthfolk").FullName;
        var copy = Path.Combine(dir, "Hearthfolk.dll");
        File.Copy(typeof(HearthfolkPlugin).Assembly.Location, copy);
        // A collectible load context gives the copy its own types and static fields. Loading it
        // leaves the running plug-in's words untouched, and its types can only be reached by
        // reflection.
        var assembly = new AssemblyLoadContext("no-lang", true).LoadFromAssemblyPath(copy);
        var localization = assembly.GetType("Hearthfolk.HearthfolkLocalization");
        localization.GetMethod("LoadAll", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

        // Log receives these lines through Jotunn's Logged event, subscribed in the WorldTest
        // constructor.
        Assert.Contains(Log, line => line.Contains("using the copy embedded in the assembly"));
        Assert.Contains(Log, line => line.Contains("1 languages loaded"));
        // Loaded is read as a plain IDictionary because the copy's generic types differ from the
        // compiled ones. It maps a language name to that language's key table.
        var loaded = (System.Collections.IDictionary)localization.GetField("Loaded", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Assert.True(((System.Collections.IDictionary)loaded["English"]).Contains("piece_hf_hearth"));
    }
}
