// Plain stand-in for the game's network objects (ZNet, ZDO, ZNetView, ZNetScene), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour { }

public class ZNetScene : MonoBehaviour { }

public class ZDO { }

public struct ZDOID { }
