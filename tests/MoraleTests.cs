/*
 * Drives settlements through whole in-game days and checks morale: the reasons and score stored on
 * each settler's ZDO, the owner's warnings, desertion, death with its grave and timed respawn at
 * the hearth, health regeneration, and visual scale. Each test first calls Settle, which runs to
 * midday, founds a hearth and recruits. The hearth panel is opened with Interact, driven by
 * clicking localized button text and closed with Escape. Config values a test changes are put back
 * in finally blocks so later tests start from the same settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class MoraleTests : WorldTest
{
    private static ZDO Zdo(GameObject g) => g.GetComponent<ZNetView>().GetZDO();
    private static Humanoid Body(Component c) => c.GetComponent<Humanoid>();
    private static string Reasons(SettlerController s) => Zdo(s).GetString("hf_morale_reasons");
    /// <summary>
    /// Builds the expected reasons string in the given order, so Why("safe", "equipped") gives
    /// "$hf_reason_safe|$hf_reason_equipped"; comparisons are order-sensitive.
    /// </summary>
    private static string Why(params string[] keys) => string.Join("|", keys.Select(k => "$hf_reason_" + k));
    /// <summary>
    /// Single throws on zero or several matches, so after a death this also checks that exactly one
    /// settler carries the name.
    /// </summary>
    private static SettlerController Named(string name) =>
        UnityEngine.Object.FindObjectsByType<SettlerController>(FindObjectsSortMode.None).Single(s => Zdo(s).GetString("hf_name") == name);
    private static TombStone[] Graves() => UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None);
    private static Inventory Grave() => Graves().Single().GetComponent<Container>().GetInventory();
    private static HitData Hit(float damage) => new HitData { m_damage = new HitData.DamageTypes { m_slash = damage } };

    /// <summary>Runs the world, in long frames, until the day reaches the given fraction.</summary>
    private static void RunTo(float fraction, float frame = 1f) =>
        Run((fraction - EnvMan.instance.GetDayFraction() + 1f) % 1f * EnvMan.instance.m_dayLengthSec, frame);

    /// <summary>At midday the player founds a hearth at home and recruits; the panel is closed again.</summary>
    private static SettlerController[] Settle(Vector3 home, out ExilesHearth hearth, int count = 1)
    {
        RunTo(0.5f);
        // Puts the player 8 m south of the home point before founding, so the panel is opened from
        // there.
        Player.transform.position = home + new Vector3(0f, 0f, -8f);
        var found = hearth = FoundSettlement(home);
        // One Recruit call per settler; count defaults to 1.
        var settlers = Enumerable.Range(0, count).Select(_ => Recruit(found)).ToArray();
        Close();
        return settlers;
    }

    private static void Close()
    {
        // One frame after Escape lets the panel close before the next step.
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
    }

    private static void Alert(ExilesHearth hearth, string key)
    {
        Assert.True(hearth.Interact(Player, false, false));
        Host.Click(Text(key));
        Host.RunFrames(1, 0.1f);
        Close();
    }

    /// <summary>The settler's card on the hearth panel, as the player reads it.</summary>
    private static string Card(ExilesHearth hearth, string name)
    {
        Assert.True(hearth.Interact(Player, false, false));
        string card = null;
        // The assignment inside the predicate records the matched card text; it is non-null
        // whenever t is, so matching depends only on the name prefix.
        Host.ClickWhere(t => t.StartsWith(name + "\n") && (card = t) != null);
        Host.RunFrames(2, 0.1f);
        Close();
        return card;
    }

    private static void Kill(SettlerController s)
    {
        // The test then checks that the settler object is gone, so 1000 slash kills outright here.
        Body(s).Damage(Hit(1000f));
        Host.RunFrames(1, 0.1f);
    }

    [Fact]
    public void SettlersLiveTheirDaysKeepCompanyAndOneDiesWithCargo()
    {
        var chance = HfConfig.SocialChancePercent.Value;
        // 100 percent makes the chat certain. The finally block resets EnableSocialRest to false,
        // not to its earlier value.
        HfConfig.SocialChancePercent.Value = 100;
        HfConfig.EnableSocialRest.Value = true;
        try
        {
            var home = new Vector3(900f, 0f, -900f);
            // The var pattern in the switch unpacks the settler array into a tuple.
            var (astrid, birger) = Settle(home, out var hearth, 2) switch { var s => (s[0], s[1]) };
            foreach (var z in new[] { 0f, 3f }) Build("bed", home + new Vector3(6f, 0f, z));
            foreach (var z in new[] { 2f, 4f }) Build("piece_chair", home + new Vector3(-4f, 0f, z));
            Give(Build("piece_chest_wood", home + new Vector3(3f, 0f, -4f)).GetComponent<Container>().GetInventory(), "CookedMeat", 6);
            Give(Body(astrid).GetInventory(), "Hammer", 1);

            // A good day: dinner together at the table, a night in bed, breakfast. Birger lacks his tools.
            RunTo(0.4f);
            var good = Why("rested", "had_dinner", "had_breakfast", "sat_to_eat", "social_meal", "safe");
            // Both share the day's reasons; only the last differs, because Astrid was given a
            // hammer and Birger nothing.
            Assert.Equal(good + "|$hf_reason_equipped", Reasons(astrid));
            Assert.Equal(good + "|$hf_reason_unequipped", Reasons(birger));
            Assert.Contains("Very happy (96/100)", Card(hearth, "Astrid"));
            Assert.Equal(89, birger.Happiness);

            // Idle at their seats they chat (in short frames): lines over their heads, a bonus once for the day.
            var lines = new List<string>();
            // Up to 600 half-second steps (300 s), until hf_socialized_day leaves its default of
            // -1.
            for (int i = 0; i < 600 && Zdo(birger).GetInt("hf_socialized_day", -1) < 0; i++)
            {
                Run(0.5f, 0.5f);
                // Texts are collected on every step, so a line still counts after it leaves the
                // list.
                lines.AddRange(Chat.instance.m_npcTexts.Where(t => t.m_talker == astrid.gameObject).Select(t => t.m_topic + ": " + t.m_text));
            }
            Assert.Contains("Astrid: " + Zdo(astrid).GetString("hf_social_line"), lines);
            Assert.Equal(EnvMan.instance.GetDay(), Zdo(astrid).GetInt("hf_socialized_day"));
            // Both gain 4: Astrid 96 to 100 and Birger 89 to 93.
            Assert.Equal(100, astrid.Happiness);
            Assert.Equal(93, birger.Happiness);
            Assert.EndsWith("|$hf_reason_socialized", Reasons(birger));

            // The food is gone and nobody restocks it: a day of missed meals.
            RunTo(0.4f);
            // With the six meat eaten, missed meals replace the meal bonuses, and the socialized
            // bonus is gone.
            Assert.Equal(Why("rested", "missed_dinner", "missed_breakfast", "safe", "equipped"), Reasons(astrid));
            Assert.Equal(94, astrid.Happiness);
            Assert.Equal(80, birger.Happiness);

            // Astrid is killed carrying wood: the wood lies in her grave, her hammer waits with her at the hearth.
            Give(Body(astrid).GetInventory(), "Wood", 20);
            var fell = Body(astrid).GetCenterPoint();
            Kill(astrid);
            Assert.True(astrid == null);
            Assert.InRange(Vector3.Distance(fell, Graves().Single().transform.position), 0f, 0.5f);
            Assert.Equal("Astrid", Zdo(Graves().Single()).GetString(ZDOVars.s_ownerName));
            Assert.Equal(new[] { "$item_wood:20" }, Grave().GetAllItems().Select(i => i.m_shared.m_name + ":" + i.m_stack));
            var back = Named("Astrid");
            var zdo = Zdo(back);
            Assert.True(zdo.GetBool("hf_respawning"));
            // The respawn time is stored as real UTC ticks, about five minutes ahead, not in game
            // time.
            Assert.InRange(new TimeSpan(zdo.GetLong("hf_respawn_at") - DateTime.UtcNow.Ticks).TotalMinutes, 4.9, 5.0);
            Assert.Equal(94, back.Happiness);
            Assert.Equal(new[] { "$item_hammer" }, Body(back).GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
            // The collider stays off while she waits.
            Assert.False(back.GetComponent<Collider>().enabled);

            // Five minutes on the clock later she stands at the hearth again, healed.
            zdo.Set("hf_respawn_at", DateTime.UtcNow.Ticks);
            Host.RunFrames(1, 0.5f);
            Assert.False(zdo.GetBool("hf_respawning"));
            Assert.Equal(home + Vector3.right * 2.2f + Vector3.up * 0.5f, back.transform.position);
            Assert.True(back.GetComponent<Collider>().enabled);
            Assert.Equal(Body(back).GetMaxHealth(), Body(back).GetHealth());
            Assert.Equal("$hf_status_respawned", zdo.GetString("hf_status"));
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.SocialChancePercent.Value = chance;
            HfConfig.EnableSocialRest.Value = false;
        }
    }

    [Fact]
    public void TheDayIsScoredFromItsNeedsAndALowScoreWarnsTheOwner()
    {
        var home = new Vector3(1100f, 0f, -900f);
        var astrid = Settle(home, out var hearth)[0];
        Give(Body(astrid).GetInventory(), "Hammer", 1);
        Build("wood_beam", home + new Vector3(0f, 3f, 0f));
        Build("fire_pit", home + new Vector3(3f, 0f, 0f)).GetComponent<Fireplace>().AddFuel(5f);

        // No bed and no food; an alert in the evening. A roofed, burning fire by the hearth and its hammer help.
        RunTo(0.8f);
        Alert(hearth, "$hf_panel_alert_enable");
        Run(10f, 0.5f);
        Alert(hearth, "$hf_panel_alert_disable");
        RunTo(0.4f);
        Assert.Equal(Why("no_bed", "missed_dinner", "missed_breakfast", "threatened", "comfortable", "equipped"), Reasons(astrid));
        // 70 - 22 - 18 - 4 + 3 + 2 = 31, the same score shown in the warning and on the card.
        Assert.Equal(70 - 22 - 18 - 4 + 3 + 2, astrid.Happiness);
        Assert.Equal(Text("$hf_morale_warning", "Astrid", 31, 3), Player.m_messages.Last());
        Assert.Contains("Unhappy (31/100)", Card(hearth, "Astrid"));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void AMiserableSettlerLeavesAfterTheSetDaysWhenDesertionIsOn()
    {
        var (rest, days, desert) = (HfConfig.NightRest.Value, HfConfig.DesertionDays.Value, HfConfig.EnableDesertion.Value);
        (HfConfig.NightRest.Value, HfConfig.DesertionDays.Value, HfConfig.EnableDesertion.Value) = (false, 2, false);
        try
        {
            var home = new Vector3(1300f, 0f, -900f);
            var astrid = Settle(home, out var hearth)[0];
            var bed = Build("bed", home + new Vector3(6f, 0f, 0f));
            Give(Body(astrid).GetInventory(), "Wood", 10);

            // Nights without rest, days without food or tools: -35 a day. Desertion off: she stays past the set days.
            RunTo(0.4f, 5f);
            Assert.Equal(Why("missed_sleep", "missed_dinner", "missed_breakfast", "safe", "unequipped"), Reasons(astrid));
            // One day takes her from 70 to 35; the next two reach 0 and stay there, and each
            // counts as an unhappy day.
            Assert.Equal(35, astrid.Happiness);
            // She claims the bed even with night rest off.
            Assert.Equal(Zdo(astrid).m_uid, Zdo(bed).GetZDOID("hf_claim"));
            RunTo(0.4f, 5f);
            RunTo(0.4f, 5f);
            Assert.Equal(2, Zdo(astrid).GetInt("hf_unhappy_days"));
            Assert.Equal(Text("$hf_morale_critical", "Astrid", 0, 0), Player.m_messages.Last());
            Assert.Contains("Miserable (0/100)", Card(hearth, "Astrid"));

            // With desertion on, the next miserable day she leaves her things in a grave at the hearth and frees her bed.
            HfConfig.EnableDesertion.Value = true;
            // Now a further miserable day with desertion on makes her leave.
            RunTo(0.4f, 5f);
            Assert.True(astrid == null);
            Assert.Equal(Text("$hf_settler_left", "Astrid"), Player.m_messages.Last());
            // Her grave stands 0.8 m above the home point, not where she stood.
            Assert.Equal(home + Vector3.up * 0.8f, Graves().Single().transform.position);
            Assert.Equal(10, Grave().CountItems("$item_wood"));
            // Leaving clears both the claim and the bed's owner, so other settlers can take the
            // bed.
            Assert.Equal(ZDOID.None, Zdo(bed).GetZDOID("hf_claim"));
            Assert.Equal(0L, Zdo(bed).GetLong(ZDOVars.s_owner));
            Assert.Empty(Host.Errors);
        }
        finally
        {
            (HfConfig.NightRest.Value, HfConfig.DesertionDays.Value, HfConfig.EnableDesertion.Value) = (rest, days, desert);
        }
    }

    [Fact]
    public void ADeathKeepsTheGearDropsTheCargoAndTheHearthWakesAnUnloadedReturn()
    {
        var home = new Vector3(1500f, 0f, -900f);
        var (astrid, birger) = Settle(home, out var hearth, 2) switch { var s => (s[0], s[1]) };
        var bed = Build("bed", home + new Vector3(6f, 0f, 0f));
        foreach (var item in new[] { "SwordBronze", "ShieldWood", "ArmorLeatherChest", "Hammer", "Wood", "Stone" })
            Give(Body(astrid).GetInventory(), item, item == "Wood" ? 5 : item == "Stone" ? 3 : 1);
        Give(Body(birger).GetInventory(), "Hammer", 1);
        // Ten seconds is enough for her to take the bed as hf_bed.
        Run(10f, 0.5f);
        Assert.Equal(Zdo(bed).m_uid, Zdo(astrid).GetZDOID("hf_bed"));

        // Weapons, armour and tools go with the replacement; the rest into a grave. Her bed stays hers.
        Kill(astrid);
        // Sorted, so the comparison ignores inventory slot order.
        Assert.Equal(new[] { "$item_stone:3", "$item_wood:5" }, Grave().GetAllItems().Select(i => i.m_shared.m_name + ":" + i.m_stack).OrderBy(n => n));
        var back = Named("Astrid");
        Assert.Equal(new[] { "$item_chest_leather", "$item_hammer", "$item_shield_wood", "$item_sword_bronze" },
            Body(back).GetInventory().GetAllItems().Select(i => i.m_shared.m_name).OrderBy(n => n));
        Assert.Equal(Zdo(bed).m_uid, Zdo(back).GetZDOID("hf_bed"));
        // The bed keeps the settler marker as owner through the death.
        Assert.Equal(SettlerController.BedOwnerMarker, Zdo(bed).GetLong(ZDOVars.s_owner));

        // Nothing but gear: no grave.
        Kill(birger);
        // Birger carried only a hammer, so his death adds no second grave.
        Assert.Single(Graves());

        // Birger's return lies unowned in an area nobody has loaded; once due, the (turned) hearth calls him to its side.
        var zdo = Zdo(Named("Birger"));
        // Unloading and clearing the owner leaves his ZDO with no object and no owner.
        GameHost.Unload(Named("Birger").gameObject);
        zdo.SetOwner(0L);
        // Turning the hearth makes its right axis differ from world right, so the respawn offset
        // shows which axis is used.
        hearth.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Run(2f, 0.5f);
        // While he is still dead, the stored position is the world-right offset, unchanged by the
        // turned hearth.
        Assert.Equal(home + Vector3.right * 2.2f + Vector3.up * 0.5f, zdo.GetPosition());
        Assert.Contains(Text("$hf_status_dead"), Card(hearth, "Birger"));
        zdo.Set("hf_respawn_at", DateTime.UtcNow.Ticks);
        Run(2f, 0.5f);
        // Once due, the hearth places him along its own right axis and takes ownership of the ZDO.
        Assert.Equal(home + hearth.transform.right * 2.2f + Vector3.up * 0.5f, zdo.GetPosition());
        Assert.True(zdo.IsOwner());
        Assert.Empty(Host.Errors);
        // Removes the unloaded settler's ZDO at the end.
        ZDOMan.instance.DestroyZDO(zdo);
    }

    [Fact]
    public void HealingWaitsOutHitsAndAlertsAndTheSizeSettingScalesOnlyTheBody()
    {
        var scale = HfConfig.VisualScale.Value;
        HfConfig.VisualScale.Value = 1.2f;
        try
        {
            var astrid = Settle(new Vector3(1700f, 0f, -900f), out var hearth)[0];
            // A scale set on the root is put back to one within a frame; only the Visual child
            // carries the 1.2 setting.
            astrid.transform.localScale = Vector3.one * 2f;
            Host.RunFrames(1, 0.1f);
            Assert.Equal(Vector3.one, astrid.transform.localScale);
            Assert.Equal(Vector3.one * 1.2f, astrid.transform.Find("Visual").localScale);

            // Settler/HealthRegen points a minute, from eight seconds after the last hit; none during an alert.
            var body = Body(astrid);
            body.Damage(Hit(30f));
            // 7.5 s stays under the eight-second wait after a hit, so no health returns yet.
            Run(7.5f, 0.5f);
            Assert.Equal(body.GetMaxHealth() - 30f, body.GetHealth());
            Run(60f, 0.5f);
            // The next minute restores between 2 and 3 of the 30 points lost.
            Assert.InRange(body.GetHealth(), body.GetMaxHealth() - 28f, body.GetMaxHealth() - 27f);
            Alert(hearth, "$hf_panel_alert_enable");
            var during = body.GetHealth();
            Run(60f, 0.5f);
            // During the alert health does not change at all.
            Assert.Equal(during, body.GetHealth());
            Alert(hearth, "$hf_panel_alert_disable");
            Run(60f, 0.5f);
            // After the alert is cleared, healing resumes.
            Assert.True(body.GetHealth() > during);
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.VisualScale.Value = scale;
        }
    }
}
