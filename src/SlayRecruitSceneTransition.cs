/*
 * Sets up the recruit page over the map and takes it down again. On entry, map input is switched
 * off and a blurred snapshot of the main camera goes up as a backdrop. The recruit scene then
 * loads additively, and its overlay canvas content is moved under a new slide layer that rises
 * from below the screen. On exit, the layer slides back down and the recruit scene is unloaded, or
 * the map scene is loaded if it is absent. After that, map input comes back and ClearRuntimeState
 * drops every reference. While the page is up, TryToggleFieldMenu opens the recruit FieldMenu over
 * a second blurred snapshot of the current screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Blurs the camera view into a captured backdrop, then loads the recruit
/// page on top of it and slides it in. The page behaves like a full-screen menu
/// scene rather than a small dialog: it owns its own interaction while focused
/// and hands control back when it closes.
/// </summary>
public sealed class SlayRecruitSceneTransition : MonoBehaviour
{
    /// <summary>
    /// Set on every Awake with no duplicate check, so the last instance to wake wins; OnDestroy
    /// clears it only while it still points here.
    /// </summary>
    public static SlayRecruitSceneTransition Instance { get; private set; }

    /// <summary>
    /// Measured in unscaled seconds by AnimateSlide, so the slide still finishes when
    /// Time.timeScale is 0.
    /// </summary>
    private const float SlideDuration = 0.65f;
    /// <summary>
    /// Layer order from back to front: map blur at 400, recruit page at 500, field-menu blur at
    /// 900, field menu at 1000, so the menu's blur covers the page but not the menu.
    /// </summary>
    private const int MapBlurSortingOrder = 400;
    private const int RecruitSortingOrder = 500;
    private const int FieldMenuBlurSortingOrder = 900;
    private const int FieldMenuSortingOrder = 1000;

    /// <summary>
    /// Created only by PrepareRecruitScene; EnterRoutine treats a null value after loading as a
    /// failed setup.
    /// </summary>
    private RectTransform slideLayer;
    private CanvasGroup slideCanvasGroup;
    private FieldMenu recruitFieldMenu;
    private Canvas recruitFieldMenuOverlayCanvas;
    private GameObject mapBlurCanvas;
    private RenderTexture mapBlurTexture;
    private GameObject fieldMenuBlurCanvas;
    private RenderTexture fieldMenuBlurTexture;
    /// <summary>
    /// Non-null from the moment an open is requested until the end-of-frame capture finishes;
    /// TryToggleFieldMenu ignores toggles during that window.
    /// </summary>
    private Coroutine fieldMenuOpenRoutine;
    private bool inTransition;
    /// <summary>
    /// Holds only the navigators that were enabled when the scene was prepared, so navigators that
    /// were already off stay off after the slide-in.
    /// </summary>
    private readonly List<FieldCursorNavigator> navigatorsToRestore = new List<FieldCursorNavigator>();

    public bool InTransition => inTransition;

    private void Awake()
    {
        Instance = this;
    }

    // Tear the field-menu backdrop down once the recruit FieldMenu is gone
    // or no longer active.
    private void Update()
    {
        // Polled every frame so the backdrop also goes away when the menu is closed by its own
        // code rather than through this class.
        if (fieldMenuBlurCanvas != null)
        {
            bool menuActive = recruitFieldMenu != null
                && recruitFieldMenu.gameObject.activeInHierarchy;

            if (!menuActive)
                HideFieldMenuBackdrop();
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        ReleaseMapBackdrop();
        HideFieldMenuBackdrop();
    }

    /// <summary>
    /// StartCoroutine runs the routine up to its first yield at once, and inTransition is set
    /// before that yield, so a second call in the same frame is ignored.
    /// </summary>
    public void PlayEnter()
    {
        if (!inTransition)
            StartCoroutine(EnterRoutine());
    }

    public void PlayExit()
    {
        if (!inTransition)
            StartCoroutine(ExitRoutine());
    }

    private IEnumerator EnterRoutine()
    {
        inTransition = true;
        SetSlayMapInputEnabled(false);
        // The capture runs before the load starts, so the backdrop shows only the map.
        yield return CaptureMapBackdrop();

        var load = SceneManager.LoadSceneAsync("SlayRecruit", LoadSceneMode.Additive);
        if (load == null)
        {
            FinishWithoutRecruitScene();
            yield break;
        }

        // The completion callback can run before the polling loop sees isDone; because it sets
        // slideLayer, the fallback call below runs only if the callback did not.
        load.completed += _ => PrepareRecruitScene();
        while (!load.isDone)
            yield return null;

        if (slideLayer == null)
            PrepareRecruitScene();

        if (slideLayer == null)
        {
            FinishWithoutRecruitScene();
            yield break;
        }

        // Waits for the page controller to finish initializing so the content exists before layout
        // and measuring; if there is no controller, it does not wait.
        var controller = FindInScene<SlayRecruitSceneController>("SlayRecruit");
        while (controller != null && !controller.IsInitialized)
            yield return null;

        // One more frame plus a forced canvas update gives the stretched slide layer a real rect
        // height before GetSlideDistance reads it.
        yield return null;
        Canvas.ForceUpdateCanvases();

        // On a 1080-pixel-tall layer the page starts at (0, -1080), entirely below the screen, and
        // eases up to (0, 0).
        float distance = GetSlideDistance();
        Vector2 enterFrom = Vector2.down * distance;
        slideLayer.anchoredPosition = enterFrom;
        yield return AnimateSlide(enterFrom, Vector2.zero);
        // Clicks and navigator input are allowed only after the page has settled; each restored
        // navigator is re-synced so its input state matches the current frame.
        slideCanvasGroup.interactable = true;
        slideCanvasGroup.blocksRaycasts = true;
        foreach (var navigator in navigatorsToRestore)
        {
            if (navigator == null) continue;
            navigator.enabled = true;
            navigator.SyncInputState();
        }
        navigatorsToRestore.Clear();
        inTransition = false;
        TutorialTips.OnRecruitShown();
    }

    private IEnumerator ExitRoutine()
    {
        inTransition = true;

        // A pending open is cancelled and an open menu is closed first, so no menu or blur
        // survives the slide-out.
        if (fieldMenuOpenRoutine != null)
        {
            StopCoroutine(fieldMenuOpenRoutine);
            fieldMenuOpenRoutine = null;
        }
        if (recruitFieldMenu != null && recruitFieldMenu.gameObject.activeInHierarchy)
            recruitFieldMenu.Close();
        HideFieldMenuBackdrop();

        if (slideCanvasGroup != null)
        {
            slideCanvasGroup.interactable = false;
            slideCanvasGroup.blocksRaycasts = false;
        }

        // Every navigator in the recruit scene is turned off, including ones on inactive objects,
        // so the cursor cannot move while the page leaves.
        var recruitScene = SceneManager.GetSceneByName("SlayRecruit");
        if (recruitScene.IsValid() && recruitScene.isLoaded)
        {
            foreach (var root in recruitScene.GetRootGameObjects())
            {
                foreach (var navigator in root.GetComponentsInChildren<FieldCursorNavigator>(true))
                    navigator.enabled = false;
            }
        }

        if (slideLayer != null)
        {
            // The slide starts from the current position, so an exit called mid-layout still ends
            // one full height below the screen.
            Canvas.ForceUpdateCanvases();
            Vector2 exitTo = Vector2.down * GetSlideDistance();
            yield return AnimateSlide(slideLayer.anchoredPosition, exitTo);
        }

        var mapScene = SceneManager.GetSceneByName("SlayMapScene");
        // A Single-mode load replaces all loaded scenes, so the recruit scene needs no separate
        // unload on this path.
        if (!mapScene.IsValid() || !mapScene.isLoaded)
        {
            // Recruit was opened in isolation; map scene is not present.
            var loadMap = SceneManager.LoadSceneAsync("SlayMapScene", LoadSceneMode.Single);
            while (loadMap != null && !loadMap.isDone)
                yield return null;
            SetSlayMapInputEnabled(true);
            if (Map.MapPlayerTracker.Instance != null)
                Map.MapPlayerTracker.Instance.Locked = false;
            ClearRuntimeState();
            yield break;
        }

        // The active scene was switched to the recruit scene during setup, so the map must be made
        // active again before the recruit scene is unloaded.
        SceneManager.SetActiveScene(mapScene);
        if (recruitScene.IsValid() && recruitScene.isLoaded)
        {
            // The unload is not awaited, so the recruit scene's event systems are disabled and its
            // roots hidden right away to stop it taking input or drawing in the meantime.
            foreach (var eventSystem in GetSceneComponents<EventSystem>(recruitScene))
                eventSystem.enabled = false;
            foreach (var root in recruitScene.GetRootGameObjects())
                root.SetActive(false);

            SceneManager.UnloadSceneAsync(recruitScene);
        }

        SetSlayMapInputEnabled(true);
        if (Map.MapPlayerTracker.Instance != null)
            Map.MapPlayerTracker.Instance.Locked = false;
        ClearRuntimeState();
    }

    /// <summary>
    /// Runs from the load callback or as a fallback; any early return leaves slideLayer null, which
    /// EnterRoutine reads as failure.
    /// </summary>
    private void PrepareRecruitScene()
    {
        var recruitScene = SceneManager.GetSceneByName("SlayRecruit");
        if (!recruitScene.IsValid() || !recruitScene.isLoaded) return;
        SceneManager.SetActiveScene(recruitScene);

        // The recruit scene's own cameras are disabled, so its screen-space overlay canvases draw
        // over the map's rendering.
        foreach (var camera in GetSceneComponents<Camera>(recruitScene))
            camera.enabled = false;

        Canvas hostCanvas = null;
        // The first overlay canvas is kept unless one named ScreenUI turns up: with overlays A,
        // ScreenUI, B the host is ScreenUI, and with A, B it is A.
        foreach (var canvas in GetSceneComponents<Canvas>(recruitScene))
        {
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay) continue;
            if (hostCanvas == null || canvas.name == "ScreenUI")
                hostCanvas = canvas;
            if (canvas.name == "ScreenUI") break;
        }

        if (hostCanvas == null)
        {
            Debug.LogError("[SlayRecruitSceneTransition] ScreenUI canvas was not found.");
            return;
        }

        // Override sorting at 500 puts the page above the map blur at 400.
        hostCanvas.overrideSorting = true;
        hostCanvas.sortingOrder = RecruitSortingOrder;

        // The layer is stretched with zero offsets, so its rect matches the host canvas and its
        // height is the slide distance.
        var sliderObject = new GameObject(
            "Recruit Scene Slide Layer",
            typeof(RectTransform),
            typeof(CanvasGroup));
        slideLayer = sliderObject.GetComponent<RectTransform>();
        slideLayer.SetParent(hostCanvas.transform, false);
        slideLayer.anchorMin = Vector2.zero;
        slideLayer.anchorMax = Vector2.one;
        slideLayer.offsetMin = Vector2.zero;
        slideLayer.offsetMax = Vector2.zero;
        slideLayer.pivot = new Vector2(0.5f, 0.5f);

        // The children are collected before any reparenting, because moving a child while
        // iterating by index would shift the indices and skip children.
        var mapRoots = new List<Transform>();
        for (int i = 0; i < hostCanvas.transform.childCount; i++)
        {
            var child = hostCanvas.transform.GetChild(i);
            if (child != slideLayer) mapRoots.Add(child);
        }
        foreach (var child in mapRoots)
            child.SetParent(slideLayer, false);

        // Give the recruit FieldMenu its own top-level overlay canvas so it and
        // every descendant window sort above the map backdrop.
        recruitFieldMenu = FindInScene<FieldMenu>("SlayRecruit");
        // The overlay copies the host's layer, target display and scaler settings so the menu lays
        // out at the page's scale; it is moved into the recruit scene so it unloads with it.
        if (recruitFieldMenu != null)
        {
            var overlay = new GameObject(
                "Recruit Field Menu Overlay",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            overlay.layer = hostCanvas.gameObject.layer;
            SceneManager.MoveGameObjectToScene(overlay, recruitScene);
            recruitFieldMenuOverlayCanvas = overlay.GetComponent<Canvas>();
            recruitFieldMenuOverlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            recruitFieldMenuOverlayCanvas.overrideSorting = true;
            recruitFieldMenuOverlayCanvas.sortingOrder = FieldMenuSortingOrder;
            recruitFieldMenuOverlayCanvas.targetDisplay = hostCanvas.targetDisplay;
            ScreenSnapshotBlur.CopyCanvasScaler(hostCanvas, overlay.GetComponent<CanvasScaler>());
            recruitFieldMenu.transform.SetParent(overlay.transform, false);
            // The party list is pointed at the new overlay canvas, since the menu no longer sits
            // under the host canvas.
            if (recruitFieldMenu.partyList != null)
                recruitFieldMenu.partyList.rootCanvas = recruitFieldMenuOverlayCanvas;
        }

        // The page starts with interaction and raycast blocking off; EnterRoutine turns them on
        // after the slide-in.
        slideCanvasGroup = sliderObject.GetComponent<CanvasGroup>();
        slideCanvasGroup.interactable = false;
        slideCanvasGroup.blocksRaycasts = false;

        navigatorsToRestore.Clear();
        foreach (var navigator in GetSceneComponents<FieldCursorNavigator>(recruitScene))
        {
            if (!navigator.enabled) continue;
            navigatorsToRestore.Add(navigator);
            navigator.enabled = false;
        }

        // The page is moved off-screen at once so it never shows for a frame at its resting
        // position.
        Canvas.ForceUpdateCanvases();
        slideLayer.anchoredPosition = Vector2.down * GetSlideDistance();
    }

    /// <summary>
    /// Returns false only for a menu other than the recruit FieldMenu, leaving that menu to the
    /// caller; true means handled, even when the toggle is ignored during a transition or a pending
    /// open.
    /// </summary>
    public bool TryToggleFieldMenu(FieldMenu fieldMenu)
    {
        if (fieldMenu == null || fieldMenu != recruitFieldMenu) return false;
        if (inTransition || fieldMenuOpenRoutine != null) return true;

        if (fieldMenu.gameObject.activeInHierarchy)
        {
            fieldMenu.Close();
            return true;
        }

        fieldMenuOpenRoutine = StartCoroutine(OpenFieldMenuWithBackdrop(fieldMenu));
        return true;
    }

    /// <summary>
    /// Waiting for the end of the frame means the capture holds a fully rendered map frame. If
    /// Camera.main yields no texture, entry continues without a backdrop.
    /// </summary>
    private IEnumerator CaptureMapBackdrop()
    {
        ReleaseMapBackdrop();
        yield return new WaitForEndOfFrame();

        mapBlurTexture = ScreenSnapshotBlur.CaptureCameraView(Camera.main, "Slay Map Blur Capture");
        if (mapBlurTexture == null) yield break;

        mapBlurTexture = ScreenSnapshotBlur.BakeBlur(mapBlurTexture, 5f);
        mapBlurCanvas = ScreenSnapshotBlur.CreateSnapshotCanvas(
            "Slay Map Blur",
            MapBlurSortingOrder,
            mapBlurTexture,
            false,
            false);
    }

    /// <summary>
    /// Re-checks after the wait because an exit may have started, which would clear
    /// fieldMenuOpenRoutine through its own path.
    /// </summary>
    private IEnumerator OpenFieldMenuWithBackdrop(FieldMenu fieldMenu)
    {
        yield return new WaitForEndOfFrame();
        if (fieldMenu == null || inTransition)
        {
            fieldMenuOpenRoutine = null;
            yield break;
        }

        HideFieldMenuBackdrop();
        // The capture is taken before Open, so the blurred backdrop shows the page without the
        // menu. The menu still opens if the capture fails.
        fieldMenuBlurTexture = ScreenSnapshotBlur.CaptureCurrentScreen("Field Menu Blur Capture");
        if (fieldMenuBlurTexture != null)
        {
            fieldMenuBlurTexture = ScreenSnapshotBlur.BakeBlur(fieldMenuBlurTexture, 6f);
            fieldMenuBlurCanvas = ScreenSnapshotBlur.CreateSnapshotCanvas(
                "Field Menu Background Blur",
                FieldMenuBlurSortingOrder,
                fieldMenuBlurTexture,
                true,
                true);
        }

        fieldMenu.Open();
        fieldMenuOpenRoutine = null;
    }

    private void HideFieldMenuBackdrop()
    {
        ScreenSnapshotBlur.DestroyRuntimeObject(ref fieldMenuBlurCanvas);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref fieldMenuBlurTexture);
    }

    private void ReleaseMapBackdrop()
    {
        ScreenSnapshotBlur.DestroyRuntimeObject(ref mapBlurCanvas);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref mapBlurTexture);
    }

    /// <summary>
    /// Smoothstep easing: at elapsed 0.1625, t is 0.25 and the eased value is 0.156; at 0.325, t is
    /// 0.5 and the eased value is 0.5. The final assignment snaps exactly to the target.
    /// </summary>
    private IEnumerator AnimateSlide(Vector2 from, Vector2 to)
    {
        float elapsed = 0f;
        while (elapsed < SlideDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / SlideDuration);
            float smoothed = t * t * (3f - 2f * t);
            slideLayer.anchoredPosition = Vector2.LerpUnclamped(from, to, smoothed);
            yield return null;
        }
        slideLayer.anchoredPosition = to;
    }

    /// <summary>
    /// The height comes from the layer, then its parent, then Screen.height; for example, a layer
    /// not yet laid out (height 0) inside a 1080-tall canvas gives 1080.
    /// </summary>
    private float GetSlideDistance()
    {
        float height = slideLayer != null ? slideLayer.rect.height : 0f;
        if (height <= 0f && slideLayer?.parent is RectTransform parentRect)
            height = parentRect.rect.height;
        return height > 0f ? height : Screen.height;
    }

    /// <summary>
    /// Toggles every FieldInputHandler and EventSystem in the map scene, including ones on inactive
    /// objects; does nothing if the map scene is not loaded.
    /// </summary>
    private static void SetSlayMapInputEnabled(bool enabled)
    {
        var mapScene = SceneManager.GetSceneByName("SlayMapScene");
        if (!mapScene.IsValid() || !mapScene.isLoaded) return;
        foreach (var input in GetSceneComponents<FieldInputHandler>(mapScene))
            input.enabled = enabled;
        foreach (var eventSystem in GetSceneComponents<EventSystem>(mapScene))
            eventSystem.enabled = enabled;
    }

    /// <summary>
    /// Unwinds a partial entry: the map becomes active again, any loaded recruit scene is hidden
    /// and unloaded, and map input is restored.
    /// </summary>
    private void FinishWithoutRecruitScene()
    {
        var mapScene = SceneManager.GetSceneByName("SlayMapScene");
        if (mapScene.IsValid() && mapScene.isLoaded)
            SceneManager.SetActiveScene(mapScene);

        var recruitScene = SceneManager.GetSceneByName("SlayRecruit");
        if (recruitScene.IsValid() && recruitScene.isLoaded)
        {
            foreach (var root in recruitScene.GetRootGameObjects())
                root.SetActive(false);
            SceneManager.UnloadSceneAsync(recruitScene);
        }

        SetSlayMapInputEnabled(true);
        if (Map.MapPlayerTracker.Instance != null)
            Map.MapPlayerTracker.Instance.Locked = false;
        ClearRuntimeState();
    }

    /// <summary>
    /// Drops references only; the slide layer and overlay objects live in the recruit scene and go
    /// away when it unloads.
    /// </summary>
    private void ClearRuntimeState()
    {
        if (fieldMenuOpenRoutine != null)
        {
            StopCoroutine(fieldMenuOpenRoutine);
            fieldMenuOpenRoutine = null;
        }

        HideFieldMenuBackdrop();
        ReleaseMapBackdrop();

        slideLayer = null;
        slideCanvasGroup = null;
        recruitFieldMenu = null;
        recruitFieldMenuOverlayCanvas = null;
        navigatorsToRestore.Clear();
        inTransition = false;
    }

    /// <summary>
    /// Returns the first match in root-object order, including components on inactive objects, or
    /// null if the scene is not loaded.
    /// </summary>
    private static T FindInScene<T>(string sceneName) where T : Component
    {
        var scene = SceneManager.GetSceneByName(sceneName);
        if (!scene.IsValid() || !scene.isLoaded) return null;
        foreach (var component in GetSceneComponents<T>(scene))
            return component;
        return null;
    }

    /// <summary>
    /// Lazy enumeration; callers that change objects while iterating see the changes made so far.
    /// </summary>
    private static IEnumerable<T> GetSceneComponents<T>(Scene scene) where T : Component
    {
        foreach (var root in scene.GetRootGameObjects())
        {
            foreach (var component in root.GetComponentsInChildren<T>(true))
                yield return component;
        }
    }
}
