using System;
using UnityEngine;

/// <summary>
/// The palette of the battle HUD, the turn list, combat numbers and the menus. A colour left unset
/// (alpha zero) tells the screens that have a fallback to use their own.
/// </summary>
[Serializable]
public class ColorSettings
{
    [Header("Menus")]
    public Color topMenuColor;
    public Color bottomMenuColor;
    public Color pendingSelectionColor;

    [Header("Bars")]
    public Color hpBarColor;
    public Color hpTextColor;
    public Color mpBarColor;
    public Color mpTextColor;
    public Color rpBarColor;
    public Color rpTextColor;
    public Color rpTextColorOpaque;
    public Color ccBarColor;
    public Color ccTextColor;
    public Color ccTextColorOpaque;
    public Color combatArtBarColor;
    public Color combatArtTextColor;
    public Color spellBarColor;
    public Color spellTextColor;
    public Color jpBarColor;
    public Color jpTextColor;
    public Color expTextColor;

    [Header("Combat numbers")]
    public Color combatNumberPhysicalColor;
    public Color combatNumberMagicColor;
    public Color combatNumberTrueDamageColor;
    public Color combatNumberHealColor;
    public Color combatNumberCritColor;
    public Color combatNumberMissColor;
    public Color combatNumberImmuneColor;
    public Color combatNumberOtherColor;

    [Header("Effect icons")]
    public Color effectBuffFillColor;
    public Color effectDebuffFillColor;
    public Color effectGenericFillColor;
    public Color passiveFillColor;

    [Header("Turn list")]
    public Color turnListAllyColor;
    public Color turnListAllyTextColor;
    public Color turnListEnemyColor;
    public Color turnListEnemyTextColor;
    public Color turnListSpellColor;
    public Color turnListSpellTextColor;
    public Color turnListCombatArtColor;
    public Color turnListCombatArtTextColor;
    public Color turnListCcColor;
    public Color turnListNewColor;

    [Header("Run summary")]
    public Color nearMissColor;
    public Color gameOverTitleColor;
}
