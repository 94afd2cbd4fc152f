// Plain stand-in for the game's built pieces and world objects (containers, beds, doors, stations, plants, trees, rocks, ships), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => "";
}

public class Bed : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid human, bool hold, bool alt) => false;
}

public class Door : MonoBehaviour { }

public class Chair : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid human, bool hold, bool alt) => false;
}

public class Ship : MonoBehaviour { }

public class Pickable : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] private bool ApplyDamage(float damage, HitData hitData) => false;
}

public class Destructible : MonoBehaviour { }

public class CookingStation : MonoBehaviour { }

public class Piece : MonoBehaviour { }

public class Plant : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateHealth(double timeSincePlanted) { }
}

public class MineRock5 : MonoBehaviour
{
    public class HitArea { }
}

public class TreeLog : MonoBehaviour { }

public class TreeBase : MonoBehaviour { }

public class CraftingStation : MonoBehaviour { }

public class ImpactEffect : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter(Collision info) { }
}
