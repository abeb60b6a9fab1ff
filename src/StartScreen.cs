/*
 * Drives the start screen: it shows Continue only when a run save exists, adds a Collection button
 * under New Run, and gives the cursor navigator its buttons. Awake ensures an EventSystem exists
 * and builds the Collection button. Start then registers New Run, Continue (if visible) and
 * Collection as hover targets, in that order, and hovers the first one. The button handlers share
 * the isTransitioning flag: once a run begins or continues, the UI is hidden, RunLauncher takes
 * over, the screen destroys itself, and later clicks do nothing.
 */
using AOT;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class StartScreen : MonoBehaviour
{
    [SerializeField]
    private CanvasGroup uiGroup;

    [SerializeField]
    private GameObject continueButtonObject;

    [SerializeField]
    private GameObject newRunButtonObject;

    private CodeUIButton collectionButton;

    /// <summary>
    /// Set once a run starts or continues, and never cleared; every handler checks it first.
    /// </summary>
    private bool isTransitioning;

    private void Awake()
    {
        // Without an EventSystem, no UI element can be interacted with
        // (no button/slider highlight, no EventTrigger clicks or drags).
        if (FindObjectOfType<EventSystem>() == null)
        {
            // The new object carries both components, so keyboard and mouse input reach the UI.
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        }

        if (continueButtonObject != null)
        {
            // Hidden when there is no save, which also keeps it out of the hover targets built in
            // Start.
            continueButtonObject.SetActive(RunSaveService.HasSave());
        }

        // Must happen here in Awake so the button exists when Start collects hover targets.
        CreateCollectionButton();
    }

    /// <summary>
    /// Cursor navigation is set up in <c>Start</c>, after <c>Awake</c> has created the
    /// collection button.
    /// </summary>
    private void Start()
    {
        SetupCursorNavigation();
    }

    private void SetupCursorNavigation()
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            return;
        }

        System.Collections.Generic.List<MonoBehaviour> hoverTargets = new System.Collections.Generic.List<MonoBehaviour>();
        // New Run is added first, so it is the target that gets hovered below.
        MonoBehaviour newRunTarget = HoverTargetUtils.GetHoverTarget(newRunButtonObject);
        if (newRunTarget != null)
        {
            hoverTargets.Add(newRunTarget);
        }

        // The activeSelf check skips Continue when Awake hid it for lack of a save.
        if (continueButtonObject != null && continueButtonObject.activeSelf)
        {
            MonoBehaviour continueTarget = HoverTargetUtils.GetHoverTarget(continueButtonObject);
            if (continueTarget != null)
            {
                hoverTargets.Add(continueTarget);
            }
        }

        if (collectionButton != null)
        {
            hoverTargets.Add(collectionButton);
        }

        navigator.SetHoverTargets(hoverTargets);

        // Show the cursor immediately on the primary action instead of waiting for
        // the first keypress.
        if (hoverTargets.Count > 0)
        {
            navigator.ForceHover(hoverTargets[0], true);
        }
    }

    /// <summary>
    /// Builds the "Collection" button under NEW RUN, laid out the same way as the
    /// other two start-screen buttons.
    /// </summary>
    private void CreateCollectionButton()
    {
        if (newRunButtonObject == null)
        {
            return;
        }

        Transform parent = newRunButtonObject.transform.parent;
        // Uses the same size as the other start-screen buttons: transparent background, gold and
        // white colours, and a 36-point label.
        collectionButton = CodeUIBuilder.CreateButton(
            parent,
            "CollectionButton",
            "COLLECTION",
            new Vector2(217.06f, 87.36f),
            36f,
            Color.clear,
            new Color(0.85f, 0.68f, 0.25f, 1f),
            Color.white,
            OpenCollection);

        // Centred anchor and pivot with a y offset of -305.76, placing the button below New Run.
        CodeUIBuilder.Place(
            (RectTransform)collectionButton.transform,
            new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f),
            new Vector2(0f, -305.76f),
            new Vector2(217.06f, 87.36f));
    }

    private void OpenCollection()
    {
        if (isTransitioning)
        {
            return;
        }

        CollectionLogScreen.Open(2000, null);
    }

    public void StartSlayMapRun()
    {
        // Also ignored while the ascension picker is already open, so a second click cannot open
        // it twice.
        if (isTransitioning || AscensionPicker.IsOpen)
        {
            return;
        }

        // With no ascension level available the picker is skipped and the run begins at level 0.
        if (AscensionPicker.SelectableMax <= 0)
        {
            BeginRun(true, 0);
            return;
        }

        UiSounds.Open();
        // The chosen level is passed to BeginRun from the picker's callback.
        AscensionPicker.Open(2000, level => BeginRun(true, level), null);
    }

    public void ContinueRun()
    {
        if (isTransitioning)
        {
            return;
        }

        RunSaveData save = RunSaveService.Load();
        // Without loadable save data the screen stays as it is and nothing is locked.
        if (save == null)
        {
            return;
        }

        // The flag is set before anything else, so clicks during the handoff are ignored.
        isTransitioning = true;
        if (uiGroup != null)
        {
            uiGroup.gameObject.SetActive(false);
        }

        RunLauncher.ContinueRun(save);
        Destroy(gameObject);
    }

    private void BeginRun(bool launchSlayMap, int ascension)
    {
        if (isTransitioning)
        {
            return;
        }

        isTransitioning = true;
        if (uiGroup != null)
        {
            uiGroup.gameObject.SetActive(false);
        }

        // Stale loading screens are cleared before RunLauncher starts the new run.
        DismissAllLoadingScreens();

        RunLauncher.BeginRun(launchSlayMap, null, ascension);
        Destroy(gameObject);
    }

    /// <summary>
    /// Stops and destroys any loading screen left over from a previous scene.
    /// </summary>
    private static void DismissAllLoadingScreens()
    {
        foreach (LoadingScreen stale in FindObjectsOfType<LoadingScreen>())
        {
            // Unity's overloaded null check skips objects already destroyed.
            if (stale == null)
            {
                continue;
            }
            stale.Stop();
            Destroy(stale.gameObject);
        }
    }
}
