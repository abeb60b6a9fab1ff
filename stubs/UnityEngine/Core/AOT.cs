// Stand-in for Unity's AOT namespace: the game imports it but uses nothing from it. A namespace only exists
// in a compiled assembly through a type, hence the one internal marker type here.
namespace AOT
{
    internal sealed class NamespaceMarker { }
}
