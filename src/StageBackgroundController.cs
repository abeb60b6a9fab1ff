/// <summary>
/// The field stage's main background effects give way to bare ground while a stage-relative menu
/// (the field menu) is open over the placeholder 3D stage, so the menu reads against the stage.
/// </summary>
public static class StageBackgroundController
{
    public static bool AreMainEffectsVisible =>
        !(OptionsManager.Instance != null && OptionsManager.Instance.stagePlaceholder
          && FieldMenu.Instance != null && FieldMenu.Instance.isActiveAndEnabled);
}
