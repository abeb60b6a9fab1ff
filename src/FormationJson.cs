using System;
using System.Collections.Generic;

/// <summary>
/// A group of enemies met together. Rewards and items left unset fall back to the enemies' own.
/// </summary>
[Serializable]
public class FormationJson : BaseJson
{
    public List<EnemySlotJson> enemySlots = new();
    public string battleBackground;
    /// <summary>How the formation looks and moves on a field map.</summary>
    public string fieldSprite;
    public string fieldMovement;
    public int? exp;
    public int? jp;
    public int? gold;
    /// <summary>Fixed item rewards that replace the rolled drops.</summary>
    public List<string> items;
}
