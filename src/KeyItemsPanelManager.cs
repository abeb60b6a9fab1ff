using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The key items tab of the items page: the run's key items, each with its description as the
/// tooltip. Key items work while owned, so there is nothing to use here.
/// </summary>
public class KeyItemsPanelManager : MonoBehaviour
{
    private Transform listRoot;
    private GameObject entryPrefab;
    private readonly List<CodeUIButton> rows = new List<CodeUIButton>();
    private List<MonoBehaviour> headerTargets = new List<MonoBehaviour>();

    /// <summary>Takes the scene's list parts; the ones not given are built here.</summary>
    public void Configure(ScrollRect scrollRect, Transform root, GameObject prefab)
    {
        if (root != null) listRoot = root;
        else if (listRoot == null)
        {
            RectTransform list = CodeUIBuilder.CreateRect(transform, "List");
            CodeUIBuilder.Stretch(list);
            list.anchorMax = new Vector2(0.55f, 1f);
            CodeUIBuilder.StackChildren(list, 6f, 52f);
            listRoot = list;
        }
        entryPrefab = prefab;
    }

    public void SetHeaderTargets(List<MonoBehaviour> targets) => headerTargets = targets ?? new List<MonoBehaviour>();

    public void ShowItems()
    {
        Disable();
        foreach (KeyItemJson item in ExpeditionState.Instance.GetOwnedKeyItems())
        {
            CodeUIButton row = CodeUIBuilder.CreateListButton(listRoot, entryPrefab, item.id, item.displayName, null);
            string description = item.description;
            row.Hovered = () => FieldMenu.For(this)?.ShowTooltip(description);
            row.Unhovered = () => FieldMenu.For(this)?.ShowMetaData();
            rows.Add(row);
        }

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null) return;
        navigator.SetHoverTargets(headerTargets.Concat(rows));
        MonoBehaviour hover = (MonoBehaviour)rows.FirstOrDefault() ?? headerTargets.FirstOrDefault();
        if (hover != null) navigator.ForceHover(hover, false, false);
    }

    public void Disable()
    {
        foreach (CodeUIButton row in rows)
        {
            if (row == null) continue;
            row.gameObject.SetActive(false);
            Destroy(row.gameObject);
        }
        rows.Clear();
    }
}
