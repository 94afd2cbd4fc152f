/*
 * Idle settlers rest at a seat when WaitAtSeat succeeds, otherwise return home; Exit stands them
 * up.
 */
using UnityEngine;

namespace Hearthfolk.Jobs;

internal sealed class IdleJob : ISettlerJob
{
    public SettlerRole Role => SettlerRole.Idle;

    public void Enter(SettlerController s)
    {
    }

    public void Exit(SettlerController s)
    {
        s.StopWaitingSit();
    }

    public void Tick(SettlerController s)
    {
        // Rest at a seat if there is one; otherwise go home.
        if (s.WaitAtSeat("$hf_status_resting"))
        {
            return;
        }

        s.ReturnHomeIfIdle();
        // More than 4 m from home reads returning, otherwise idle.
        s.SetStatus(s.DistanceTo(s.Home) > 4f
            ? "$hf_status_returning"
            : "$hf_status_idle");
    }
}
