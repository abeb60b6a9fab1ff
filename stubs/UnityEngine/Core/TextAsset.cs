// Stand-in for Unity's TextAsset, a text resource. The game loads none; MoonSharp looks the type and its
// text up by reflection when it runs under Unity, to gather the Lua scripts under Resources (none here).
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; }
    }
}
