/*
 * Each frame, a press of the field-menu key, unless a tutorial tip blocks input, becomes a toggle
 * request. The request is dropped during a scene transition, closes an open shop or recruit menu
 * instead, or toggles the field menu, which opens only after its blurred backdrop is prepared.
 */
using System.Collections;
using UnityEngine;

public class FieldInputHandler : MonoBehaviour
{
    [SerializeField]
    private FieldMenu fieldMenu;

    /// <summary>
    /// Blocks a second open coroutine while the backdrop is still being prepared.
    /// </summary>
    private bool isOpening;

    private void Update()
    {
        HandleFieldMenuInput();
    }

    private void HandleFieldMenuInput()
    {
        // A tip on screen owns the keys, as it does on the map.
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.FieldMenu) && !TutorialTips.BlocksInput)
        {
            RequestFieldMenuToggle();
        }
    }

    public void RequestFieldMenuToggle()
    {
        if (TransitionManager.Instance != null && TransitionManager.Instance.InTransition)
        {
            return;
        }

        // Each press closes at most one overlay, so the field menu needs another press.
        if (ShopMenu.Instance != null && ShopMenu.Instance.IsShowing)
        {
            ShopMenu.Instance.Hide();
            return;
        }

        if (RecruitSlayMenuController.Instance != null && RecruitSlayMenuController.Instance.IsShowing)
        {
            RecruitSlayMenuController.Instance.HideRecruit();
            return;
        }

        ToggleFieldMenu();
    }

    public void ToggleFieldMenu()
    {
        if (fieldMenu == null)
        {
            Debug.LogWarning("[InputHandler] FieldMenu is not assigned.");
            return;
        }

        // A true result means the transition handled the toggle.
        if (SlayRecruitSceneTransition.Instance != null &&
            SlayRecruitSceneTransition.Instance.TryToggleFieldMenu(fieldMenu))
        {
            return;
        }

        if (fieldMenu.gameObject.activeInHierarchy)
        {
            fieldMenu.Close();
        }
        else
        {
            if (!isOpening) StartCoroutine(OpenFieldMenuRoutine());
        }
    }

    private IEnumerator OpenFieldMenuRoutine()
    {
        isOpening = true;

        // Open waits until backdrop preparation finishes.
        yield return fieldMenu.PrepareSlayMapBlurBackdrop();

        fieldMenu.Open();

        isOpening = false;
    }
}
