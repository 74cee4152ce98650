// Stand-in for Jotunn.Extensions (modding library): src imports the namespace but calls none of its members.
namespace Jotunn.Extensions
{
    internal static class NamespaceAnchor
    {
    }
}
