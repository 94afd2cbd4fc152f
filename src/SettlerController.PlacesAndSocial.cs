/*
 * Keeps a settler's chosen home area, gathering spot and beds in its networked ZDO, and resolves
 * them through SettlementPlaceRegistry, clearing any choice that no longer resolves. From the
 * gathering place it picks a steady standing point and a comfort centre for domestic idling, and
 * it holds the visual child's scale at the configured size. Social rest runs on the owner: a
 * settler rolls to start a chat with nearby settlers who share one SocialGroup object, and the
 * first member speaks lines in turns. Lines travel through ZDO keys with a sequence counter so
 * every client can show them. TickSocialRest must run each tick, since its short availability
 * window is what keeps a settler eligible and in its group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hearthfolk.Jobs;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Hearthfolk;
sealed partial class SettlerController:MonoBehaviour,Interactable,Hoverable{
    /// <summary>
    /// The point is cached per gathering identity, and a cached Vector3.zero counts as no point. A
    /// new search runs at most once per second, and a throttled call returns false. The direction
    /// comes from the ZDOID hash, so each settler keeps its own side of the spot: a hash of -725
    /// gives 725 % 360 = 5 degrees.
    /// </summary>
    private bool TryGetGatheringStandPoint(out Vector3 point) {
        point = default;
        SettlementPlaceRegistry.Record gathering=this.ResolveGatheringPlace();
        if(gathering==null){this.InvalidateGatheringStandPoint();return false;}
        if(this._gatheringStandIdentity==gathering.Identity&&this._gatheringStandPoint!=default){point=this._gatheringStandPoint;return true;}
        if(Time.time<this._nextGatheringStandSearch)return false;
        this._nextGatheringStandSearch=Time.time+1f;
        float angle=(Math.Abs(this.MyZdoid.GetHashCode())%360)*Mathf.Deg2Rad;
        // The offset length is min(2.5, radius * 0.35), so radius 10 gives 2.5 and radius 4 gives
        // 1.4. The navmesh search radius is max(1.5, radius * 0.65).
        Vector3 offset=new Vector3(Mathf.Sin(angle),0f,Mathf.Cos(angle))*Mathf.Min(2.5f,gathering.Radius*.35f);
        if(this._ai!=null&&this._ai.TryFindNavigationPoint(gathering.Position+offset,Mathf.Max(1.5f,gathering.Radius*.65f),out Vector3 navigation)){
            this._gatheringStandPoint=navigation;this._gatheringStandIdentity=gathering.Identity;point=navigation;return true;}
        return false;
    }private void InvalidateGatheringStandPoint() {
        this._gatheringStandPoint=default;this._gatheringStandIdentity=string.Empty;this._nextGatheringStandSearch=0f;
    }private Vector3 DomesticComfortCenter() {
        if(this._mealChair!=null&&this._mealChair.m_attachPoint!=null)return this._mealChair.m_attachPoint.position;
        SettlementPlaceRegistry.Record gathering=this.ResolveGatheringPlace();
        return gathering==null?this.Home:gathering.Position;
    }

    /// <summary>
    /// This returns null unless the place was chosen by hand. The registry gets both the stored
    /// ZDOID and the identity string. When the record resolves under a different ZDOID, the owner
    /// stores the new id so later lookups match directly. When it fails to resolve, the owner
    /// clears the preference so the place falls back to automatic. A non-owner just returns null.
    /// </summary>
    private SettlementPlaceRegistry.Record ResolveConfiguredPlace(SettlementPlaceType type) {
        if(!this.PlaceConfigured(type))return null;ZDO zdo=this._nview.GetZDO();
        SettlementPlaceRegistry.Record record=SettlementPlaceRegistry.Resolve(
            this.Home,this.OwnerId,type,zdo.GetZDOID(SettlerController.PlaceIdKey(type)),zdo.GetString(SettlerController.PlaceIdentityKey(type),string.Empty));
        if(record!=null){
            if(this._nview.IsOwner()&&zdo.GetZDOID(SettlerController.PlaceIdKey(type))!=record.Id)zdo.Set(SettlerController.PlaceIdKey(type),record.Id);
            return record;
        }
        if(this._nview.IsOwner())this.ClearPlacePreference(type);return null;
    } private string PlaceDisplayName(SettlementPlaceType type) {
        // There are three outcomes: automatic when nothing is configured, missing when a
        // configured place no longer resolves, and otherwise the record's name.
        if(!this.PlaceConfigured(type))return Localization.instance.Localize("$hf_places_automatic");
        SettlementPlaceRegistry.Record record=this.ResolveConfiguredPlace(type);return record==null?Localization.instance.Localize("$hf_places_missing"):record.DisplayName;
    } private bool PlaceConfigured(SettlementPlaceType type) { return this.Valid&&this._nview.GetZDO().GetBool(SettlerController.PlaceConfiguredKey(type),false); }

    /// <summary>
    /// Clearing the gathering spot also drops the cached stand point, because that point is keyed
    /// by the old identity.
    /// </summary>
    private void ClearPlacePreference(SettlementPlaceType type) {
        if(!this.Valid)return;ZDO zdo=this._nview.GetZDO();zdo.Set(SettlerController.PlaceConfiguredKey(type),false);
        zdo.Set(SettlerController.PlaceIdKey(type),ZDOID.None);zdo.Set(SettlerController.PlaceIdentityKey(type),string.Empty);
        if(type==SettlementPlaceType.GatheringSpot)this.InvalidateGatheringStandPoint();
    } private void ClearSettlementPlacePreferences() {
        // This resets both place choices and the personal bed, leaving the current-bed keys as
        // they are.
        this.ClearPlacePreference(SettlementPlaceType.HomeArea);this.ClearPlacePreference(SettlementPlaceType.GatheringSpot);
        this.ClearPersonalBedPreference();
    }private void StorePersonalBedIdentity(Bed bed) {
        ZDO zdo=this._nview.GetZDO();zdo.Set("hf_personal_bed_pos",bed.transform.position);
        zdo.Set("hf_personal_bed_prefab",SettlerController.BedPrefab(bed));
        zdo.Set("hf_personal_bed_creator",SettlerController.BedCreator(bed));
    }private void ClearPersonalBedPreference() {
        if(!this.Valid)return;ZDO zdo=this._nview.GetZDO();zdo.Set("hf_personal_bed_configured",false);
        zdo.Set("hf_personal_bed_pos",Vector3.zero);zdo.Set("hf_personal_bed_prefab",string.Empty);zdo.Set("hf_personal_bed_creator",0L);
    }private void StoreCurrentBedIdentity(Bed bed) {
        if(!this.Valid||bed==null)return;ZDO zdo=this._nview.GetZDO();
        zdo.Set("hf_bed_pos",bed.transform.position);zdo.Set("hf_bed_prefab",SettlerController.BedPrefab(bed));
        zdo.Set("hf_bed_creator",SettlerController.BedCreator(bed));
    }private void ClearCurrentBedIdentity() {
        if(!this.Valid)return;ZDO zdo=this._nview.GetZDO();zdo.Set("hf_bed_pos",Vector3.zero);
        zdo.Set("hf_bed_prefab",string.Empty);zdo.Set("hf_bed_creator",0L);
    }private static string BedPrefab(Bed bed) {
        Piece piece=bed==null?null:bed.GetComponent<Piece>()??bed.GetComponentInParent<Piece>();return MaterialFilters.PrefabName(piece==null?bed?.gameObject:piece.gameObject);
    }

    /// <summary>
    /// This returns 0 when no Piece exists, the same value used for a cleared creator.
    /// </summary>
    private static long BedCreator(Bed bed) {
        Piece piece=bed==null?null:bed.GetComponent<Piece>()??bed.GetComponentInParent<Piece>();return piece==null?0L:piece.GetCreator();
    }private static string PlaceConfiguredKey(SettlementPlaceType type) { return type==SettlementPlaceType.HomeArea?"hf_home_area_configured":"hf_gathering_configured"; }

    /// <summary>
    /// Any type other than HomeArea maps to the gathering keys, and the same holds for the two
    /// neighbouring key helpers.
    /// </summary>
    private static string PlaceIdKey(SettlementPlaceType type) { return type==SettlementPlaceType.HomeArea?"hf_home_area":"hf_gathering_spot"; }

    private static string PlaceIdentityKey(SettlementPlaceType type) { return type==SettlementPlaceType.HomeArea?"hf_home_area_identity":"hf_gathering_identity"; }

    /// <summary>
    /// Every place and bed key is copied with the same defaults its readers use, so keys the source
    /// lacks become explicit defaults on the destination.
    /// </summary>
    private static void CopyPlaceState(ZDO source,ZDO destination) {
        foreach(string key in new[]{"hf_home_area_configured","hf_gathering_configured","hf_personal_bed_configured"})destination.Set(key,source.GetBool(key,false));
        foreach(string key in new[]{"hf_home_area","hf_gathering_spot","hf_bed"})destination.Set(key,source.GetZDOID(key));
        foreach(string key in new[]{"hf_home_area_identity","hf_gathering_identity","hf_bed_prefab","hf_personal_bed_prefab"})destination.Set(key,source.GetString(key,string.Empty));
        foreach(string key in new[]{"hf_bed_pos","hf_personal_bed_pos"})destination.Set(key,source.GetVec3(key,Vector3.zero));
        destination.Set("hf_bed_creator",source.GetLong("hf_bed_creator",0L));destination.Set("hf_personal_bed_creator",source.GetLong("hf_personal_bed_creator",0L));
    }private void MaintainVisualScale() {
        Vector3 localScale=this.transform.localScale;
        if(!Approximately(localScale,Vector3.one)){
            if(!_unexpectedRootScaleLogged){
                _unexpectedRootScaleLogged=true;float expected=HfConfig.VisualScale?.Value??1f;
                Jotunn.Logger.LogWarning("Hearthfolk[scale]: detected external resident root scale "+
                    $"{localScale.x:0.###}, {localScale.y:0.###}, {localScale.z:0.###}; "+
                    $"normalized it before applying Settler.VisualScale {expected:0.##}");
            }this.transform.localScale=Vector3.one;
        }if(this._residentVisualRoot==null)this._residentVisualRoot=this._body!=null&&this._body.m_visual!=null?this._body.m_visual.transform:this.transform.Find("Visual");
        if(this._residentVisualRoot==null)return;
        // The child's original scale is captured once, so repeated calls multiply that base and
        // never compound. A base of 1 with setting 1.2 stays at 1.2 on every tick.
        if(!this._residentVisualScaleCaptured){this._residentVisualBaseScale=this._residentVisualRoot.localScale;this._residentVisualScaleCaptured=true;}
        // A missing config entry means 1, and the value is limited to the
        // Minimum/MaximumVisualScale range.
        float configured=HfConfig.VisualScale?.Value??1f;configured=Mathf.Clamp(configured,MinimumVisualScale,MaximumVisualScale);
        Vector3 expectedScale=this._residentVisualBaseScale*configured;
        if(!Approximately(this._residentVisualRoot.localScale,expectedScale))this._residentVisualRoot.localScale=expectedScale;
    }private static bool Approximately(Vector3 first,Vector3 second) {
        return Mathf.Approximately(first.x,second.x)&&Mathf.Approximately(first.y,second.y)&&Mathf.Approximately(first.z,second.z);
    }private bool SocialRestEnabled=>HfConfig.EnableSocialRest?.Value??false;
    /// <summary>
    /// This is a heartbeat lasting 0.9 s. A settler counts as available, and stays in a group, only
    /// while its TickSocialRest keeps refreshing it.
    /// </summary>
    private void MarkSocialRestAvailable() { this._socialAvailableUntil=Time.time+.9f; }

    private bool TickSocialRest() {
        this.MarkSocialRestAvailable();
        // Leaving on any disqualifier goes through StopSocialRest, so the rest of the group is
        // cleaned up too.
        if(!this.SocialRestEnabled||!this.Valid||!this._nview.IsOwner()||this.SettlementAlertActive||this._ai==null||this._ai.HasHostileTarget()){
            this.StopSocialRest();return false;}
        if(this._socialGroup!=null){
            if(!this.MaintainSocialGroup(this._socialGroup)){this.StopSocialRest();return false;}
            this.MaintainSocialLook();return true;}
        // Decisions come every 24–45 s. A failed roll waits longer, 55–100 s.
        if(Time.time<this._nextSocialDecision)return false;
        this._nextSocialDecision=Time.time+Random.Range(24f,45f);
        // The default chance is 65 percent. The same percentage is rolled again by each candidate
        // in CanJoinSocialGroup, so both sides must pass.
        int chance=HfConfig.SocialChancePercent==null?65:Mathf.Clamp(HfConfig.SocialChancePercent.Value,0,100);
        if(Random.Range(0,100)>=chance){this._nextSocialDecision=Time.time+Random.Range(55f,100f);return false;}
        // Adding 0–3 m of jitter to the distance shuffles candidates that are about equally close.
        List<SettlerController> nearby=Instances.Where(other=>other!=null&&other!=this&&other.CanJoinSocialGroup(this,chance))
            .OrderBy(other=>Vector3.Distance(this.Position,other.Position)+Random.Range(0f,3f)).ToList();
        if(nearby.Count==0)return false;
        // A group of three forms only when at least two candidates exist and a 42 percent roll
        // passes; otherwise it is a pair.
        int size=nearby.Count>=2&&Random.value<.42f?3:2;
        // The duration defaults to 90 s, is limited to 30–300, and is scaled by 0.85–1.15. For 90
        // that gives 76.5–103.5 s.
        SocialGroup group=new SocialGroup{Id=++_nextSocialGroupId,StartedAt=Time.time,
            EndsAt=Time.time+Mathf.Clamp(HfConfig.SocialDurationSeconds?.Value??90,30,300)*Random.Range(.85f,1.15f),
            NextLineAt=Time.time+Random.Range(2f,5f)};
        group.Members.Add(this);group.Members.AddRange(nearby.Take(size-1));
        // Every member holds the same group object. A zero look time makes each member glance at
        // the others at once.
        foreach(SettlerController member in group.Members){member._socialGroup=group;member._nextSocialLook=0f;}
        Diagnostics.Log($"Hearthfolk[social]: group {group.Id} formed with "+string.Join(", ",group.Members.Select(member=>member.PanelName)));
        return true;
    }

    /// <summary>
    /// The roll comes last, so it runs only for settlers that pass every other test. Homes must be
    /// within 6 m of each other and current positions within 12 m.
    /// </summary>
    private bool CanJoinSocialGroup(SettlerController initiator,int chance) {
        return this.Valid&&!this.IsRespawning&&this._nview.IsOwner()&&this._socialGroup==null&&
            Time.time<=this._socialAvailableUntil&&!this.SettlementAlertActive&&this._ai!=null&&!this._ai.HasHostileTarget()&&
            Vector3.Distance(this.Home,initiator.Home)<=6f&&Vector3.Distance(this.Position,initiator.Position)<=12f&&Random.Range(0,100)<chance;
    }

    private bool MaintainSocialGroup(SettlerController.SocialGroup group) {
        // Members that vanished, respawn, stop ticking or face danger are pruned each tick before
        // the group is judged; one pruned by another member's tick leaves on its own next tick.
        group.Members.RemoveAll(member=>member==null||!member.Valid||member.IsRespawning||Time.time>member._socialAvailableUntil||
            member.SettlementAlertActive||member._ai==null||member._ai.HasHostileTarget());
        // If this settler was pruned, returning false makes TickSocialRest call StopSocialRest.
        if(!group.Members.Contains(this))return false;
        // A group reduced to one member ends without reward, while one that reaches its end time
        // pays the bonus to every remaining member.
        if(group.Members.Count<2){this.EndSocialGroup(group,false);return false;}
        if(Time.time>=group.EndsAt){this.EndSocialGroup(group,true);return false;}
        // Only Members[0] drives speech, so lines come out one at a time, every 6–10 s. Speakers
        // rotate by Turn: with three members, turn 4 picks index 1.
        if(group.Members[0]==this&&Time.time>=group.NextLineAt){
            group.NextLineAt=Time.time+Random.Range(6f,10f);
            SettlerController speaker=group.Members[group.Turn%group.Members.Count];group.Turn++;
            speaker.PublishSocialLine(SettlerController.SocialLines[Random.Range(0,SettlerController.SocialLines.Length)]);
            if(speaker._body!=null&&speaker._body.m_zanim!=null&&Random.value<.45f)speaker._body.m_zanim.SetTrigger("interact");
        }return true;
    }

    /// <summary>
    /// A new look target is picked every 3–6 s. It aims at a random other member's head height,
    /// 1.35 m above their position, measured from this settler's eye.
    /// </summary>
    private void MaintainSocialLook() {
        if(this._socialGroup==null||this._socialGroup.Members.Count<2||this._body==null||Time.time<this._nextSocialLook)return;
        this._nextSocialLook=Time.time+Random.Range(3f,6f);
        List<SettlerController> others=this._socialGroup.Members.Where(member=>member!=null&&member!=this).ToList();
        if(others.Count==0)return;
        Vector3 target=others[Random.Range(0,others.Count)].Position+Vector3.up*1.35f-this._body.GetEyePoint();
        // Nearly-zero vectors are skipped, since normalizing them gives no usable direction.
        if(target.sqrMagnitude>.01f)this._body.SetLookDir(target.normalized,.45f);
    }

    /// <summary>
    /// The sequence counter changes even when the same line repeats, so viewers can tell a new line
    /// from an old one.
    /// </summary>
    private void PublishSocialLine(string line) {
        if(!this.Valid||!this._nview.IsOwner()||string.IsNullOrEmpty(line))return;
        ZDO zdo=this._nview.GetZDO();zdo.Set("hf_social_line",line);zdo.Set("hf_social_line_time",WorldTimeMilliseconds);
        zdo.Set("hf_social_line_sequence",zdo.GetInt("hf_social_line_sequence",0)+1);
    }

    /// <summary>
    /// There is no owner check, so every client shows the line. Each sequence number is handled
    /// once, even when it turns out stale.
    /// </summary>
    private void MaintainSocialPresentation() {
        if(!this.Valid||Chat.instance==null)return;ZDO zdo=this._nview.GetZDO();
        int sequence=zdo.GetInt("hf_social_line_sequence",0);
        if(sequence<=0||sequence==this._lastSocialLineSequence)return;this._lastSocialLineSequence=sequence;
        long elapsed=WorldTimeMilliseconds-zdo.GetLong("hf_social_line_time",0L);string text=zdo.GetString("hf_social_line",string.Empty);
        // Lines older than 6.5 s are dropped, as are timestamps in the future, which give a
        // negative elapsed time.
        if(elapsed<0L||elapsed>6500L||string.IsNullOrEmpty(text))return;
        Chat.instance.SetNpcText(this.gameObject,Vector3.up*2.05f,28f,5.5f,this.DisplayName,text,false);
    }

    /// <summary>
    /// The list is copied and then cleared, so members still holding the group see it as empty.
    /// Only members still pointing at this group are reset, and each gets a 90–180 s cooldown.
    /// </summary>
    private void EndSocialGroup(SettlerController.SocialGroup group,bool reward) {
        if(group==null)return;List<SettlerController> members=group.Members.ToList();group.Members.Clear();
        foreach(SettlerController member in members){
            if(member==null||member._socialGroup!=group)continue;
            if(reward)member.ApplySocialHappinessBonus();
            member._socialGroup=null;member._nextSocialDecision=Time.time+Random.Range(90f,180f);
        }
    }

    /// <summary>
    /// The leaving member gets a 45–90 s cooldown. If fewer than two remain, the group ends for
    /// them without reward.
    /// </summary>
    private void StopSocialRest() {
        SettlerController.SocialGroup group=this._socialGroup;if(group==null)return;
        group.Members.Remove(this);this._socialGroup=null;this._nextSocialDecision=Time.time+Random.Range(45f,90f);
        if(group.Members.Count<2)this.EndSocialGroup(group,false);
    }

    /// <summary>
    /// The bonus is paid once per in-game day. It defaults to 4, is limited to 0–20, and the total
    /// is capped at 100, so 98 becomes 100.
    /// </summary>
    private void ApplySocialHappinessBonus() {
        if(!this.Valid||!this._nview.IsOwner()||EnvMan.instance==null)return;
        int day=EnvMan.instance.GetDay();ZDO zdo=this._nview.GetZDO();
        if(zdo.GetInt("hf_socialized_day",-1)==day)return;
        int bonus=Mathf.Clamp(HfConfig.SocialHappinessBonus?.Value??4,0,20);
        zdo.Set("hf_socialized_day",day);
        zdo.Set("hf_happiness",Mathf.Clamp(zdo.GetFloat("hf_happiness",SettlerController.DefaultHappiness)+bonus,0f,100f));
        // Reasons are a pipe-separated list, and the socialized reason is added only if absent.
        List<string> reasons=zdo.GetString("hf_morale_reasons",string.Empty).Split(new[]{'|'},StringSplitOptions.RemoveEmptyEntries).ToList();
        if(!reasons.Contains("$hf_reason_socialized")){reasons.Add("$hf_reason_socialized");zdo.Set("hf_morale_reasons",string.Join("|",reasons));}
    }

    /// <summary>
    /// Starting at int.MinValue makes any other computed signature count as a change.
    /// </summary>
    private int _lastAppearanceSignature=int.MinValue;
    private readonly Dictionary<SettlerRole,ISettlerJob> _jobs=new Dictionary<SettlerRole,ISettlerJob>();
    private readonly Dictionary<int,float> _targetBlacklist=new Dictionary<int,float>();
    private int _alertFrame=-1;
    private readonly Dictionary<int,float> _seatRetryAfter=new Dictionary<int,float>();
    /// <summary>
    /// Each color is a name plus RGB in 0–1, stored as a Vector3.
    /// </summary>
    private static readonly AppearanceColor[] HairColors={new AppearanceColor("Black",.10f,.07f,.05f),new AppearanceColor("Dark brown",.24f,.12f,.06f),new AppearanceColor("Brown",.43f,.24f,.10f),new AppearanceColor("Auburn",.52f,.17f,.07f),new AppearanceColor("Red",.72f,.24f,.07f),new AppearanceColor("Blond",.74f,.57f,.29f),new AppearanceColor("Grey",.48f,.48f,.45f),new AppearanceColor("White",.82f,.80f,.72f)};
    private static readonly AppearanceColor[] SkinTones={new AppearanceColor("Pale",1f,.84f,.73f),new AppearanceColor("Fair",.88f,.67f,.53f),new AppearanceColor("Warm",.72f,.48f,.32f),new AppearanceColor("Tan",.54f,.32f,.19f),new AppearanceColor("Deep",.32f,.17f,.09f),new AppearanceColor("Dark",.18f,.09f,.05f)};
    /// <summary>
    /// This is the candidate pool for social groups. Entries may be null, which the social query
    /// filters out.
    /// </summary>
    internal static readonly List<SettlerController>Instances=new List<SettlerController>();
    private static readonly HashSet<string>WoodNames=new HashSet<string>{"$item_wood","$item_finewood","$item_roundlog","$item_ancientbark","$item_yggdrasilwood","$item_ashwood","$item_elderbark"};
    internal static readonly HashSet<string>OreNames=new HashSet<string>{"$item_stone","$item_copperore","$item_tinore","$item_silverore","$item_obsidian","$item_ironscrap","$item_flametalore"};
    private static readonly string[] LegacyBuildingWorkerKeys=
        { "hf_building_worker_0","hf_building_worker_1","hf_building_worker_2" };

    private static readonly string[] LegacyGuardStartKeys=
        { "hf_guard_start_0","hf_guard_start_1","hf_guard_start_2" };
    private static readonly string[] LegacyGuardEndKeys=
        { "hf_guard_end_0","hf_guard_end_1","hf_guard_end_2" };
    /// <summary>
    /// The map is static, so one chair reservation, keyed by settler ZDOID, is shared by all
    /// settlers.
    /// </summary>
    private static readonly Dictionary<Chair,ZDOID> SeatReservations=new Dictionary<Chair,ZDOID>();
    /// <summary>
    /// A line is picked uniformly by index on each speaking turn.
    /// </summary>
    private static readonly string[] SocialLines=new[]
    {
        "Quiet shift today. I could get used to this.", "The hearth feels warmer when everyone is home.",
        "Have you seen the new patrol route?", "I hope the stores last through the next storm.",
        "Someone should really organize that chest.", "The roof held up better than I expected.",
        "I heard something moving beyond the trees.", "A hot meal makes any day better.",
        "Do you think the bees are happy?", "The night watch looked peaceful for once.",
        "I could use a new pair of boots.", "This place is starting to feel like home.",
        "The forest was unusually quiet this morning.", "I would not mind another chair by the fire.",
        "We should reinforce the outer wall.", "At least nobody asked me to mine today.",
        "There is always more wood to cut.", "I wonder what lies beyond the next hill.",
        "The cook deserves some praise.", "A calm day is never wasted.",
        "Did you hear that, or was it just the wind?", "Tomorrow will be busy.",
        "The guards have been doing good work.", "I am glad we are not out in the rain."};

    /// <summary>
    /// A null item returns false before the weapon check runs.
    /// </summary>
    private bool IsEquippedUsableWeapon(ItemDrop.ItemData item) { return item!=null&&item.m_equipped&&IsUsableWeapon(item); }

    private sealed class AppearanceColor {
        internal readonly string Name;internal readonly Vector3 Value;
        internal AppearanceColor(string name,float r,float g,float b) { this.Name=name;this.Value=new Vector3(r,g,b); }
    }

    /// <summary>
    /// Members[0] is the initiator, who paces the lines. Turn counts lines spoken so far and
    /// chooses the next speaker.
    /// </summary>
    private sealed class SocialGroup {
        internal int Id;internal float StartedAt,EndsAt,NextLineAt;internal int Turn;
        internal readonly List<SettlerController> Members=new List<SettlerController>();
    }
}
