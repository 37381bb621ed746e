// Stand-in for the library's version matching: which part of the version must be equal on peers.
namespace Jotunn.Utils
{
    public enum VersionStrictness
    {
        Minor,
    }
}
