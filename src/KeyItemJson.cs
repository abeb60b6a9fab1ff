using System;
using System.Collections.Generic;

/// <summary>
/// A run-long item; each listed passive applies to the whole party while the item is owned.
/// </summary>
[Serializable]
public class KeyItemJson : ItemJson
{
    public List<string> keyItemEffects = new();
}
