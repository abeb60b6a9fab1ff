using System;

/// <summary>
/// Main-hand gear. Weapons sit in their own database but are worn and checked like any other
/// equipment.
/// </summary>
[Serializable]
public class WeaponJson : EquipmentJson
{
}
