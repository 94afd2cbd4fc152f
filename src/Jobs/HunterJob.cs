using UnityEngine;

namespace Hearthfolk.Jobs;

// Gathering with a weapon. The hunter picks prey, sneaks up on it while it
// is unalerted, collects what it drops, and breaks off to recover when
// badly hurt. A hostile target always outranks hauling and pickup.
internal sealed class HunterJob : HarvestJob
{
    // Break off well before the settler is in danger, and return once most
    // of the gap back to full has healed rather than nursing the last drop.
    private const float RetreatHealth = 0.45f;
    /// <summary>
    /// Retreat starts below 45% health and ends at 80% or more. The gap between them stops the
    /// hunter from flipping between states at one boundary.
    /// </summary>
    private const float ResumeHealth = 0.8f;
    // Sneak while closing in on unalerted prey within this distance.
    private const float StalkDistance = 22f;

    // The creature the hunter is committed to.
    private Character _prey;
    private BaseAI _preyAi;
    private Vector3 _preyLastSeen;
    private bool _committed;
    private bool _recovering;
    private bool _stalking;

    public override SettlerRole Role => SettlerRole.Hunter;

    protected override string LogTag => "hunt";
    protected override string CollectStatus => "$hf_status_collect_game";

    public override void Enter(SettlerController s)
    {
        base.Enter(s);
        Release();
        _recovering = false;
    }

    public override void Exit(SettlerController s)
    {
        base.Exit(s);
        Release();
        _recovering = false;
    }

    // A hostile target keeps the turn rather than releasing combat into
    // hauling or drop pickup.
    protected override bool Interruptible(SettlerController s)
    {
        return !s.Ai.HasHostileTarget();
    }

    protected override void Observe(SettlerController s)
    {
        if (!_committed)
        {
            return;
        }

        // Track the quarry while it lives; once it is dead or gone, collect
        // at the last place it stood.
        if (_prey != null && !_prey.IsDead())
        {
            _preyLastSeen = _prey.transform.position;
            return;
        }

        // A destroyed prey reference leaves only _preyLastSeen; a dead body that still exists
        // gives its current position.
        Vector3 last = _prey != null ? _prey.transform.position : _preyLastSeen;
        // Mark before Release, and rescan on the spot.
        Diagnostics.Log(
            $"Hearthfolk[hunt]: down, collecting at {last.x:0}/{last.z:0}");
        // The site must be marked before Release clears the prey, and marking is what lets
        // HarvestJob seek the drops.
        MarkHarvestSite(last);
        Release();
        s.ForceDropScan();
        s.ForcePreyScan();
    }

    protected override void WorkTick(SettlerController s)
    {
        // During recovery the hunter drops prey and any hostile target and rests until health
        // reaches ResumeHealth.
        if (!KeepFighting(s))
        {
            return;
        }
        if (s.FindWeapon() == null)
        {
            Release();
            if (s.TryRestockAmmo())
            {
                return;
            }
            RestWhenIdle(s, s.HasBowWithoutAmmo()
                ? "$hf_status_need_arrows"
                : "$hf_status_need_weapon");
            return;
        }
        // Hostile prey is already in combat, not an ammo maintenance break.
        if (!_committed &&
            !s.Ai.HasHostileTarget() &&
            s.TryRestockAmmo())
        {
            return;
        }

        // Stalking is refreshed before the hostile check so the status reflects the current state
        // even when the AI already holds a target.
        MaintainStalk(s);

        // Keep engaging whatever hostile target the AI already holds.
        if (s.Ai.HasHostileTarget())
        {
            s.SetStatus(_stalking
                ? "$hf_status_stalking"
                : "$hf_status_hunting");
            return;
        }

        if (!IsPreyValid(s))
        {
            // A dead or despawned mark is released before a new one is picked.
            if (_committed)
            {
                Release();
                s.ForcePreyScan();
            }
            // TryFindPrey writes _prey directly, so a failure may leave it null. The null check
            // below covers that case.
            if (!s.TryFindPrey(out _prey))
            {
                return;
            }
            if (_prey != null)
            {
                Commit(s);
            }
        }

        if (_prey == null)
        {
            // No game about. Bring finished work back rather than carrying
            // it around.
            if (s.DepositableCount() > 0 && s.HaulToStorage())
            {
                return;
            }
            RestWhenIdle(s, "$hf_status_no_prey");
            return;
        }

        // Engage every frame, not only on a new commitment: the prey keeps
        // moving.
        s.Ai.EngagePrey(_prey);
        MaintainStalk(s);
        s.SetStatus(_stalking
            ? "$hf_status_stalking"
            : "$hf_status_hunting");
    }

    private void Commit(SettlerController s)
    {
        _committed = true;
        _preyAi = _prey.GetComponent<BaseAI>();
        _preyLastSeen = _prey.transform.position;
        // A hunter out on a chase should be moving, not parked at the chair.
        s.StopWaitingSit();
    }

    private bool KeepFighting(SettlerController s)
    {
        float healthFraction = s.HealthFraction;
        if (_recovering && healthFraction >= ResumeHealth)
        {
            _recovering = false;
        }
        else if (!_recovering && healthFraction < RetreatHealth)
        {
            Diagnostics.Log(
                $"Hearthfolk[hunt]: breaking off at {healthFraction:P0} " +
                "health");
            _recovering = true;
        }

        if (!_recovering)
        {
            return true;
        }

        Release();
        s.Ai.ClearHostileTarget();
        RestWhenIdle(s, "$hf_status_hunt_recovering");
        return false;
    }

    private void Release()
    {
        _prey = null;
        _preyAi = null;
        _committed = false;
        _stalking = false;
    }

    /// <summary>
    /// Stalking resets every call and is set again only for committed, living, unalerted prey
    /// within 22 m.
    /// </summary>
    private void MaintainStalk(SettlerController s)
    {
        _stalking = false;
        if (!_committed || _prey == null || _prey.IsDead())
        {
            return;
        }
        if (_preyAi != null && _preyAi.IsAlerted())
        {
            return;
        }
        if (s.DistanceTo(_prey.transform.position) > StalkDistance)
        {
            return;
        }
        _stalking = true;
        s.Sneak();
    }

    private bool IsPreyValid(SettlerController s)
    {
        // Range is deliberately not checked here.
        return _prey != null &&
            !_prey.IsDead() &&
            s.IsPrey(_prey);
    }
}
