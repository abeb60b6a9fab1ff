/*
 * Keeps one menu pointer in static fields, builds it from a prefab when needed, and moves it onto
 * whichever RectTransform asks to show it. ShowPointer reuses the pointer unless none exists, the
 * prefab has changed, or an earlier offset override has to be dropped. ClearPointer destroys the
 * pointer, either unconditionally or only when the caller still owns it.
 */
using UnityEngine;

public class FieldMenuPointerManager : MonoBehaviour
{
    private static FieldMenuPointerManager instance;
    private static FieldMenuPointer currentPointer;
    private static RectTransform currentPointerOwner;
    private static GameObject currentPointerPrefabSource;
    private static bool currentPointerOffsetOverridden;

    [SerializeField] private GameObject pointerPrefab;
    [SerializeField] private Transform pointerRoot;

    public static FieldMenuPointerManager Instance
    {
        get
        {
            // Awake may not have run yet, so this searches the scene for a manager, including
            // inactive objects.
            if (instance == null)
                instance = FindObjectOfType<FieldMenuPointerManager>(true);

            return instance;
        }
        private set
        {
            instance = value;
        }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void ShowPointer(RectTransform rect, bool grey = false, Vector2? rectOffsetOverride = null, string actionLabel = null)
    {
        // Tries an active pointerRoot first, then the nearest Canvas above the target, then this
        // object.
        Transform ResolveParent()
        {
            if (pointerRoot != null && pointerRoot.gameObject.activeInHierarchy)
                return pointerRoot;

            Canvas c = rect.GetComponentInParent<Canvas>();
            if (c != null)
                return c.transform;

            return transform;
        }

        if (rect == null || pointerPrefab == null)
            return;

        var parent = ResolveParent();
        // SetRectOffset is only called when an override is passed, so a fresh instance is the only
        // way an earlier override gets dropped.
        if (currentPointer == null || currentPointerPrefabSource != pointerPrefab || (currentPointerOffsetOverridden && !rectOffsetOverride.HasValue))
        {
            // If the prefab changed, rebuild the pointer from the active source.
            if (currentPointer != null)
                Destroy(currentPointer.gameObject);

            currentPointer = Instantiate(pointerPrefab, parent != null ? parent : transform).GetComponent<FieldMenuPointer>();
            currentPointerPrefabSource = pointerPrefab;
        }
        else if (parent != null && currentPointer.transform.parent != parent)
        {
            currentPointer.transform.SetParent(parent, false);
        }

        currentPointer.AttachTo(rect);
        currentPointerOwner = rect;
        currentPointer.SetGreyedOut(grey);
        currentPointer.SetActionLabel(actionLabel);
        if (rectOffsetOverride.HasValue)
            currentPointer.SetRectOffset(rectOffsetOverride.Value);
        currentPointerOffsetOverridden = rectOffsetOverride.HasValue;
    }

    public void ClearPointer()
    {
        ClearCurrentPointer();
    }

    public void ClearPointer(RectTransform owner)
    {
        // A caller that no longer owns the pointer is ignored, so a late clear cannot hide a
        // pointer that another element has since shown.
        if (owner == null || currentPointerOwner != owner)
            return;

        ClearCurrentPointer();
    }

    private static void ClearCurrentPointer()
    {
        if (currentPointer != null)
        {
            Destroy(currentPointer.gameObject);
            currentPointer = null;
        }

        currentPointerOwner = null;
        currentPointerPrefabSource = null;
    }
}
