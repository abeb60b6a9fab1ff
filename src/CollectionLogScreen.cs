/*
 * Builds and runs a full-screen overlay that shows collection entries grouped by category in a
 * scrolling grid, with a footer that describes the hovered entry. The static Open creates a single
 * host object that survives scene loads. Begin builds the canvas, scrim, scaled content and close
 * button. It then builds the grid from CollectionCensus.Build straight away, or, when
 * GameDatabase.Instance is missing, does so in a coroutine that loads an additive "Bootstrap"
 * scene and waits up to 15 real seconds first. The close button and every cell go into navTargets,
 * which is handed to the cursor navigator once building ends, even after a failure. Close (Cancel,
 * right mouse or the button) stops the coroutine, schedules the Bootstrap unload, pops focus,
 * destroys the host and then calls the caller's callback, while OnDestroy releases focus if Close
 * was skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Full-screen collection log: one grid of every item and monster the player can surface.
///
/// The screen is self-contained — it builds its own scrim, scroll view and cells with CodeUIBuilder.
/// While open it pushes focus on the cursor navigator so the underlying menu's cursor goes inert.
/// </summary>
public class CollectionLogScreen : MonoBehaviour
{
    /// <summary>
    /// Singleton guard: Open does nothing while this is set, and both Close and OnDestroy clear it
    /// when they run on the current instance.
    /// </summary>
    private static CollectionLogScreen instance;
    /// <summary>
    /// Holds the close button first, then each cell in build order, so index 0 is always CLOSE; the
    /// whole list becomes the navigator's hover targets.
    /// </summary>
    private readonly List<MonoBehaviour> navTargets = new List<MonoBehaviour>();

    /// <summary>
    /// Design size of the content rect; all positions and sizes below are in these units before the
    /// fit scale is applied.
    /// </summary>
    private const float DesignWidth = 1920f;
    private const float DesignHeight = 1080f;
    /// <summary>
    /// Fourteen columns at a stride of 118 (a 108 cell plus a 10 gap) span 16 + 13 * 118 + 108 =
    /// 1658 units, which fits inside the 1720-wide scroll area.
    /// </summary>
    private const int GridColumns = 14;
    private const float CellStride = 118f;
    private static readonly Vector2 CellSize = new Vector2(108f, 108f);

    private static readonly Color BodyText = new Color(0.88f, 0.88f, 0.84f, 1f);
    private static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f, 1f);
    private static readonly Color FaintText = new Color(0.48f, 0.48f, 0.46f, 1f);

    private Canvas canvas;
    private RectTransform content;
    private CodeUIButton closeButton;
    private ScrollRect scroll;
    private TextMeshProUGUI loadingText;
    private TextMeshProUGUI footerName;
    private TextMeshProUGUI footerDescription;

    /// <summary>
    /// The first cell built, which gets the initial forced hover; it stays null when no category
    /// has entries.
    /// </summary>
    private CollectionLogCell firstCell;
    private Action onClosed;
    /// <summary>
    /// True only after PushFocus succeeded, so Close and OnDestroy undo focus only when it was
    /// actually taken.
    /// </summary>
    private bool focusPushed;
    /// <summary>
    /// Set at the start of Close; it stops Update, makes repeated Close calls no-ops, and tells
    /// OnDestroy that focus was already popped.
    /// </summary>
    private bool closing;

    /// <summary>Load-op completion hook, held so the lazily spawned Bootstrap overlay can be unloaded.</summary>
    private AsyncOperation bootstrapLoadOp;

    /// <summary>
    /// Register the gateway before any scene loads, so every entry point has an opener.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void RegisterGateway()
    {
        // The opener reports true in every case, including when an overlay is already open and
        // Open changes nothing.
        CollectionLogGateway.OpenOverlay = (sortingOrder, onClosed) => { Open(sortingOrder, onClosed); return true; };
    }

    /// <summary>
    /// Open the overlay. This pushes focus, suppresses hover and registers its own targets once built.
    /// </summary>
    public static void Open(int sortingOrder, Action onClosed)
    {
        // A second Open while one is showing is ignored, and its onClosed callback is dropped
        // rather than stored.
        if (instance != null)
        {
            return;
        }

        GameObject host = new GameObject("CollectionLogScreen");
        // Kept across scene loads, so the overlay persists while the additive Bootstrap scene
        // loads and until Close destroys it.
        DontDestroyOnLoad(host);
        instance = host.AddComponent<CollectionLogScreen>();
        instance.Begin(sortingOrder, onClosed);
    }

    private void Begin(int sortingOrder, Action onClosed)
    {
        this.onClosed = onClosed;

        CodeUIBuilder.EnsureEventSystem();
        canvas = CodeUIBuilder.CreateCanvas(transform, "CollectionCanvas", sortingOrder);

        // Full-screen scrim with a mouse-absorbing hover blocker.
        Image backdrop = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", new Color(0f, 0f, 0f, 0.92f), true, true);
        CodeUIBuilder.AddHoverBlocker(backdrop);

        // Content sits at native 1920x1080 and is uniformly downscaled, so the layout the grid arithmetic
        // assumes holds in every shape the game runs in rather than only at 1920x1080.
        content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
        CodeUIBuilder.Place(content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(DesignWidth, DesignHeight));
        // Fit is capped at 1, so content is only ever shrunk: for example, a reference of 1600x900
        // gives fit = min(1, 1600/1920, 900/1080) = 0.833.
        Vector2 reference = CanvasReferenceSize();
        float fit = Mathf.Min(1f, reference.x / DesignWidth, reference.y / DesignHeight);
        content.localScale = new Vector3(fit, fit, 1f);

        // Grab focus before anything else exists, so nothing spawned under this overlay ever sees a live
        // cursor on the menu behind it.
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        // Without a navigator, focusPushed stays false and Close skips the focus pop.
        if (nav != null)
        {
            nav.PushFocus(this);
            focusPushed = true;
            // Hover targets are cleared so nothing is hoverable until RegisterNavigation supplies
            // the finished list.
            nav.SetHoverTargets(null);
        }

        // Colours may be null here; Pick then falls back to the hard-coded defaults.
        ColorSettings colors = MasterSettings.Instance?.colorSettings;

        closeButton = CodeUIBuilder.CreateButton(content, "CloseButton", "CLOSE", new Vector2(220f, 56f), 24f,
            WithAlpha(Pick(colors?.topMenuColor, new Color(0.13f, 0.13f, 0.17f, 1f)), 0.96f),
            Pick(colors?.pendingSelectionColor, new Color(0.85f, 0.68f, 0.25f, 1f)),
            Color.white, Close);
        // Pinned to the content's top-right corner, 40 units in and 36 down.
        CodeUIBuilder.Place((RectTransform)closeButton.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-40f, -36f), new Vector2(220f, 56f));
        // Added before any cell so RegisterNavigation can fall back to it when the grid has no
        // cells or failed to build.
        navTargets.Add(closeButton);

        // When the databases are already up, the grid is built synchronously in this frame.
        if (GameDatabase.Instance != null)
        {
            try
            {
                BuildScreen(CollectionCensus.Build());
            }
            catch (Exception e)
            {
                Debug.LogError($"[CollectionLogScreen] Build failed: {e}");
                // Even after a failure, navigation is registered with the close button alone so
                // the cursor can still reach CLOSE.
                RegisterNavigation(null);
            }
        }
        else
        {
            // The build is deferred until the coroutine has brought the databases up.
            StartCoroutine(StandUpDatabasesThenBuild());
        }
    }

    private IEnumerator StandUpDatabasesThenBuild()
    {
        loadingText = CodeUIBuilder.CreateText(content, "Loading", "LOADING...", 34f, DimText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(loadingText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 60f));

        BootstrapSettings.DisableBootstraps = true;
        bootstrapLoadOp = SceneManager.LoadSceneAsync("Bootstrap", LoadSceneMode.Additive);
        // The null check lets the loop end if LoadSceneAsync returned no operation.
        while (bootstrapLoadOp != null && !bootstrapLoadOp.isDone)
        {
            yield return null;
        }

        // LoadSceneAsync finishes before the additive Bootstrap scene has set up the databases, so wait
        // for GameDatabase.Instance too, with a deadline.
        const float bootstrapWaitSeconds = 15f;
        // Real time is used, so the 15-second deadline does not depend on Time.timeScale.
        float deadline = Time.realtimeSinceStartup + bootstrapWaitSeconds;
        while (GameDatabase.Instance == null && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }

        // The Bootstrap scene is unloaded whether or not the databases appeared. Clearing the
        // handle keeps EnsureBootstrapSceneUnloads from scheduling a second unload on Close.
        UnloadBootstrapSceneIfLoaded();
        bootstrapLoadOp = null;

        // On timeout the loading text stays on screen as an error message, and only CLOSE is
        // navigable.
        if (GameDatabase.Instance == null)
        {
            Debug.LogError("[CollectionLogScreen] Databases never came up; collection unavailable.");
            if (loadingText != null)
            {
                loadingText.text = "COLLECTION UNAVAILABLE";
            }
            RegisterNavigation(null);
            yield break;
        }

        if (loadingText != null)
        {
            // The loading label is removed before the build so it doesn't overlap the title and
            // grid.
            Destroy(loadingText.gameObject);
        }

        try
        {
            BuildScreen(CollectionCensus.Build());
        }
        catch (Exception e)
        {
            Debug.LogError($"[CollectionLogScreen] Build failed: {e}");
            RegisterNavigation(null);
        }
    }

    /// <summary>
    /// Builds in this order: title, summary, footer, grid, then navigation. The footer exists
    /// before any cell can report a hover, and firstCell is known by the time RegisterNavigation
    /// runs.
    /// </summary>
    private void BuildScreen(CollectionCensus census)
    {
        ColorSettings colors = MasterSettings.Instance?.colorSettings;

        TextMeshProUGUI title = CodeUIBuilder.CreateText(content, "Title", "COLLECTION", 48f, BodyText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(900f, 56f));

        // Renders, for example, "Items 12/40   -   Enemies 3/25".
        TextMeshProUGUI summary = CodeUIBuilder.CreateText(content, "Summary",
            $"Items {census.itemsDiscovered}/{census.itemsTotal}   -   Enemies {census.enemiesDiscovered}/{census.enemiesTotal}",
            28f, DimText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(summary.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -100f), new Vector2(1200f, 36f));

        BuildFooter(colors);
        BuildScrollGrid(census, colors);
        RegisterNavigation(firstCell);
    }

    private void BuildScrollGrid(CollectionCensus census, ColorSettings colors)
    {
        RectTransform area = CodeUIBuilder.CreateRect(content, "ScrollArea");
        // Runs from 150 below the top to 840, which leaves 240 units at the bottom for the footer
        // (100 tall, 24 up from the bottom edge).
        CodeUIBuilder.Place(area, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(1720f, 690f));
        scroll = area.gameObject.AddComponent<ScrollRect>();

        GameObject viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D));
        viewportGo.transform.SetParent(area, false);
        RectTransform viewport = (RectTransform)viewportGo.transform;
        CodeUIBuilder.Stretch(viewport);
        // Image because RectMask2D needs a rect to clip, and raycastTarget so the wheel lands on the viewport.
        Image viewportImage = viewportGo.GetComponent<Image>();
        viewportImage.color = new Color(0f, 0f, 0f, 0.35f);
        viewportImage.raycastTarget = true;

        // Stretched across the top with a top pivot, so y = 0 is the top edge and growing the
        // height extends the grid downward.
        RectTransform gridContent = CodeUIBuilder.CreateRect(viewport, "GridContent");
        gridContent.anchorMin = new Vector2(0f, 1f);
        gridContent.anchorMax = new Vector2(1f, 1f);
        gridContent.pivot = new Vector2(0.5f, 1f);
        gridContent.anchoredPosition = Vector2.zero;

        scroll.viewport = viewport;
        scroll.content = gridContent;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped with no inertia, so the grid stops exactly at its ends; each wheel notch moves
        // it 40 units.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        scroll.scrollSensitivity = 40f;

        Color highlight = Pick(colors?.pendingSelectionColor, new Color(0.85f, 0.68f, 0.25f, 1f));
        // Running y offset inside the grid content. It is negative going down and starts 16 units
        // below the top.
        float cursorY = -16f;

        foreach (CollectionCensus.Category category in census.categories)
        {
            TextMeshProUGUI header = CodeUIBuilder.CreateText(gridContent, "Header_" + category.title,
                $"{category.title}  {category.discoveredCount}/{category.totalCount}", 26f, DimText, TextAlignmentOptions.TopLeft);
            CodeUIBuilder.Place(header.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, cursorY), new Vector2(1680f, 40f));
            // The header is 40 tall, plus a 12-unit gap before its first row of cells.
            cursorY -= 52f;

            for (int i = 0; i < category.entries.Count; i++)
            {
                // For example, i = 15 gives column 1 and row 1, so the cell sits at (134, cursorY
                // - 118).
                int column = i % GridColumns;
                int row = i / GridColumns;
                Vector2 position = new Vector2(16f + column * CellStride, cursorY - row * CellStride);
                CollectionLogCell cell = BuildCell(gridContent, category.entries[i], position, highlight);
                if (cell != null)
                {
                    navTargets.Add(cell);
                    // Ends up as the first cell of the first category that has entries.
                    if (firstCell == null)
                    {
                        firstCell = cell;
                    }
                }
            }

            // Ceiling division: 15 entries need (15 + 13) / 14 = 2 rows, and 0 entries need 0
            // rows, so an empty category takes only its header and the 24 gap.
            int rows = (category.entries.Count + GridColumns - 1) / GridColumns;
            cursorY -= rows * CellStride + 24f;
        }

        // cursorY is negative, so -cursorY is the height used; 24 adds bottom padding. A width of
        // 0 with stretched anchors matches the viewport width.
        gridContent.sizeDelta = new Vector2(0f, -cursorY + 24f);
        // A value of 1 is the top, so the grid opens scrolled to its first category.
        scroll.verticalNormalizedPosition = 1f;

        // Lets a cursor handler pull the selected cell into view, not only the mouse wheel.
        ScrollRectSnapToSelection.GetOrAdd(scroll);
    }

    private CollectionLogCell BuildCell(Transform parent, CollectionCensus.Entry entry, Vector2 position, Color highlight)
    {
        // Created inactive, so any Awake or OnEnable on the added components runs only at
        // SetActive(true), after Entry, HoverChanged and colours are set.
        GameObject go = new GameObject("Cell_" + entry.scopedId, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.SetActive(false);
        go.transform.SetParent(parent, false);

        RectTransform rt = (RectTransform)go.transform;
        CodeUIBuilder.Place(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), position, CellSize);
        Image image = go.GetComponent<Image>();
        image.raycastTarget = true;

        CollectionLogCell cell = go.AddComponent<CollectionLogCell>();
        cell.Entry = entry;
        // Hovering a cell rewrites the shared footer through UpdateFooter.
        cell.HoverChanged = UpdateFooter;

        // Discovered cells get a slightly lighter fill than undiscovered ones.
        Color fill = entry.discovered
            ? new Color(0.10f, 0.10f, 0.14f, 0.9f)
            : new Color(0.05f, 0.05f, 0.07f, 0.9f);
        cell.Configure(image, fill, highlight);

        TextMeshProUGUI label = BuildCellContent(go.transform, entry);
        // Cells that show a sprite have no label, so only the image colours are configured for
        // them.
        if (label != null)
        {
            cell.SetLabel(label, label.color, new Color(0.05f, 0.05f, 0.07f, 1f));
        }

        go.SetActive(true);
        return cell;
    }

    /// <summary>
    /// Image for discovered cells with resolvable art (idle frame 0 for monsters, the item icon for items),
    /// otherwise the discovered name label. Undiscovered cells get a "?" label.
    /// </summary>
    private TextMeshProUGUI BuildCellContent(Transform cell, CollectionCensus.Entry entry)
    {
        // Undiscovered entries never reveal art or name, only a faint "?".
        if (!entry.discovered)
        {
            TextMeshProUGUI unknown = CodeUIBuilder.CreateText(cell, "Unknown", "?", 40f, FaintText, TextAlignmentOptions.Center);
            CodeUIBuilder.Stretch(unknown.rectTransform);
            return unknown;
        }

        // If no sprite resolves for either kind, execution falls through to the name label below.
        if (entry.isEnemy)
        {
            Sprite enemySprite = GetEnemyIdleSprite(entry.bareId);
            if (enemySprite != null)
            {
                CreateSpriteImage(cell, "Sprite", enemySprite, new Vector2(84f, 84f));
                return null;
            }
        }
        else
        {
            Sprite itemSprite = ItemIconLibrary.GetIcon(entry.iconId);
            if (itemSprite != null)
            {
                CreateSpriteImage(cell, "Icon", itemSprite, new Vector2(80f, 80f));
                return null;
            }
        }

        TextMeshProUGUI discovered = CodeUIBuilder.CreateText(cell, "Name", entry.displayName, 13f, BodyText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(discovered.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100f, 100f));
        return discovered;
    }

    /// <summary>
    /// For example, idle frames [4, 5, 6] with an 8-sprite sheet give sheet[4], while idle frames
    /// [12] with that sheet fall back to sheet[0]. A missing id or empty sheet yields null, so the
    /// caller shows the name instead.
    /// </summary>
    private static Sprite GetEnemyIdleSprite(string enemyId)
    {
        if (string.IsNullOrEmpty(enemyId))
        {
            return null;
        }

        Sprite[] sheet = SpriteSheetLibrary.GetBattleSpritesForEnemy(enemyId);
        if (sheet == null || sheet.Length == 0)
        {
            return null;
        }

        List<SpriteAnimationClip> clips = SpriteSheetLibrary.GetSharedBattleClips();
        // With no clip list, or no clip named "idle", this is null and the first sheet sprite is
        // used.
        SpriteAnimationClip idle = clips?.Find(c => c.name == "idle");
        if (idle == null || idle.frames.Count == 0)
        {
            return sheet[0];
        }

        // First frame of the idle clip only.
        int frame = idle.frames[0];
        return frame >= 0 && frame < sheet.Length ? sheet[frame] : sheet[0];
    }

    private static void CreateSpriteImage(Transform parent, string name, Sprite sprite, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        Image image = go.GetComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        // Not a raycast target, so pointer events reach the cell's own image underneath.
        image.raycastTarget = false;
        CodeUIBuilder.Place((RectTransform)go.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size);
    }

    private void BuildFooter(ColorSettings colors)
    {
        Image panel = CodeUIBuilder.CreatePanel(content, "Footer",
            WithAlpha(Pick(colors?.topMenuColor, new Color(0.10f, 0.10f, 0.14f, 1f)), 0.88f), false, false);
        CodeUIBuilder.Place(panel.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 24f), new Vector2(1720f, 100f));

        footerName = CodeUIBuilder.CreateText(panel.transform, "Name", "", 30f, BodyText, TextAlignmentOptions.TopLeft);
        // The name stays on one line and truncates with an ellipsis at 680 units; the description
        // may wrap within its 46-unit height.
        footerName.textWrappingMode = TextWrappingModes.NoWrap;
        footerName.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(footerName.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, -8f), new Vector2(680f, 38f));

        footerDescription = CodeUIBuilder.CreateText(panel.transform, "Description", "", 20f, DimText, TextAlignmentOptions.TopLeft);
        footerDescription.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(footerDescription.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, -48f), new Vector2(1680f, 46f));
    }

    private void UpdateFooter(CollectionCensus.Entry entry)
    {
        // Ignores calls before the footer exists and calls with a null entry, leaving the last
        // text in place.
        if (footerName == null || footerDescription == null || entry == null)
        {
            return;
        }

        if (entry.discovered)
        {
            footerName.text = entry.displayName;
            // A null description shows as empty text.
            footerDescription.text = entry.description ?? "";
        }
        else
        {
            footerName.text = "???";
            footerDescription.text = "Not yet discovered.";
        }
    }

    private void RegisterNavigation(MonoBehaviour first)
    {
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        if (nav == null)
        {
            return;
        }

        nav.SetHoverTargets(navTargets);
        // The first cell is preferred; without one, navTargets[0] (the close button) is
        // force-hovered.
        MonoBehaviour target = first != null ? first : (navTargets.Count > 0 ? navTargets[0] : null);
        if (target != null)
        {
            nav.ForceHover(target, true);
        }
    }

    private void Update()
    {
        if (closing)
        {
            return;
        }

        // With no KeyBindingManager, only the right mouse button cancels.
        bool cancel = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        if (!cancel && Input.GetMouseButtonDown(1))
        {
            cancel = true;
        }

        if (cancel)
        {
            // The sound plays only on this key or mouse path; the CLOSE button calls Close
            // directly.
            UiSounds.Close();
            Close();
        }
    }

    private void Close()
    {
        if (closing)
        {
            return;
        }
        closing = true;
        // Stops the Bootstrap-wait coroutine so it can't build into a screen that is being
        // destroyed.
        StopAllCoroutines();

        EnsureBootstrapSceneUnloads();

        // Hover targets are cleared before popping so the navigator holds no references to cells
        // about to be destroyed.
        if (focusPushed && FieldCursorNavigator.HasInstance)
        {
            FieldCursorNavigator nav = FieldCursorNavigator.Instance;
            if (nav != null)
            {
                nav.SetHoverTargets(null);
                nav.PopFocus(this);
            }
            focusPushed = false;
        }

        if (instance == this)
        {
            instance = null;
        }
        // Destroy takes effect at the end of the frame, and the callback below still runs in this
        // call.
        Destroy(gameObject);

        // Runs after focus is popped, so the caller regains focus before its callback acts.
        onClosed?.Invoke();
    }

    /// <summary>
    /// Clears the singleton even when the host is destroyed without Close, so a later Open can
    /// create a new overlay.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }

        // Safety net for teardown paths that bypass Close() — without this a destroyed overlay could leave
        // the menu behind it permanently unresponsive. Close() already popped on the normal path.
        if (focusPushed && !closing && FieldCursorNavigator.HasInstance)
        {
            FieldCursorNavigator nav = FieldCursorNavigator.Instance;
            if (nav != null)
            {
                nav.ReleaseFocusOwnedBy(this);
            }
            focusPushed = false;
        }
    }

    /// <summary>
    /// Called from Close; if the coroutine was stopped mid-load, the scene still finishes loading
    /// and is then unloaded.
    /// </summary>
    private void EnsureBootstrapSceneUnloads()
    {
        if (bootstrapLoadOp == null)
        {
            return;
        }

        // Unload the additive Bootstrap scene once its load finishes, or immediately if it already has.
        if (!bootstrapLoadOp.isDone)
        {
            // The handler only calls the static unload, so it does not touch this destroyed
            // overlay.
            bootstrapLoadOp.completed += _ => UnloadBootstrapSceneIfLoaded();
        }
        else
        {
            UnloadBootstrapSceneIfLoaded();
        }

        bootstrapLoadOp = null;
    }

    private static void UnloadBootstrapSceneIfLoaded()
    {
        try
        {
            // GetSceneByName returns an invalid scene when none by that name is loaded, so an
            // unload happens only for a loaded Bootstrap scene.
            Scene scene = SceneManager.GetSceneByName("Bootstrap");
            if (scene.IsValid() && scene.isLoaded)
            {
                SceneManager.UnloadSceneAsync(scene);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[CollectionLogScreen] Bootstrap scene unload failed: {e.Message}");
        }
    }

    /// <summary>ColorSettings defaults deserialize as a zero colour; treat that as unset.</summary>
    private static Color Pick(Color? value, Color fallback)
    {
        // For example, (0, 0, 0, 0) or a null value falls back, while any colour with alpha above
        // 0.001 is used as is.
        return value.HasValue && value.Value.a > 0.001f ? value.Value : fallback;
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        // Color is a struct, so only the local copy changes and the caller's value is untouched.
        color.a = alpha;
        return color;
    }

    private static Vector2 CanvasReferenceSize()
    {
        // The canvas size in reference units for the current screen shape.
        Vector2 reference = CodeUIBuilder.ReferenceResolution;
        // A zero screen size falls back to the reference size, which gives a worldScale of 1.
        float w = Screen.width > 0 ? Screen.width : reference.x;
        float h = Screen.height > 0 ? Screen.height : reference.y;
        // With a 1920x1080 reference on a 1280x1024 screen, worldScale = min(0.667, 0.948) =
        // 0.667, giving a canvas of 1920x1536 units.
        float worldScale = Mathf.Min(w / reference.x, h / reference.y);
        // Guards the division; a near-zero scale returns the reference size itself.
        return worldScale > 0.0001f ? new Vector2(w / worldScale, h / worldScale) : reference;
    }
}
