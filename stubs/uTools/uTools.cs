// Stand-in for the uTools plug-in: BoardController imports its namespace and uses nothing from it,
// so the namespace only has to exist.
namespace uTools
{
    internal static class UToolsNamespace { }
}
