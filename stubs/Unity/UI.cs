// Plain stand-in for Unity's UI namespace, written from Hearthfolk's calls.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour { }
}
