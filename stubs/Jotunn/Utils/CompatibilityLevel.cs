// Stand-in for the library's levels of network compatibility.
namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod,
    }
}
