/// <summary>
/// Serializable pair that links one field menu state to an array of sub-panels.
/// </summary>
[System.Serializable]
public struct StatePanelBinding
{
    public FieldMenu.FieldMenuState state;
    public FieldMenuSubPanel[] panels;
}
