// Plain stand-in for Jotunn's extension methods, written from Hearthfolk's calls.
namespace Jotunn.Extensions
{
    internal static class Namespace { }
}
