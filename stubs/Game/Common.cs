// Plain stand-in for the game's shared interfaces and helpers, written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public interface Hoverable { string GetHoverText(); string GetHoverName(); }

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public enum GlobalKeys { NoBuildCost }

public interface IMonoUpdater { }
