// Plain stand-in for Jotunn's configs (pieces, requirements), written from Hearthfolk's calls.
namespace Jotunn.Configs
{
    public class RequirementConfig { }
}
