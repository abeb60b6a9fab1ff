// Stand-in for Unity's Resources: the headless build ships no Resources assets, so a load gives a blank
// placeholder of the asked type (missing art is blank), named after the path, and a folder holds nothing.
namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var blank = (T)Placeholders.CreateBlank(typeof(T), 1);
            if (blank != null) blank.name = System.IO.Path.GetFileName(path);
            return blank;
        }

        /// <summary>Called by MoonSharp (through reflection) when it sees it runs under Unity, to gather the
        /// Lua scripts under Resources/MoonSharp/Scripts; there are none.</summary>
        public static Object[] LoadAll(string path, System.Type systemTypeInstance) => new Object[0];
    }
}
