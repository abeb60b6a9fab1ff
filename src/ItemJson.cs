using System;

/// <summary>
/// Fields every item kind shares: shop price, stack cap and the icon the item lists show.
/// </summary>
[Serializable]
public class ItemJson : BaseJson
{
    public string iconId;
    public int buyPrice;
    /// <summary>Stack cap in the inventory; 0 or less means the default of 99.</summary>
    public int maxCount;
}
