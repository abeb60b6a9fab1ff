/*
 * Rebuilds a list of status rows for one member. It first destroys the rows it spawned last time,
 * then instantiates the prefab for each visible active status, fills the child "Name" and "Value"
 * texts and the tooltip, and finally makes sure the scroll view snaps to selection and scrolls
 * back to the top-left.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;

public class StatusesPanel : MonoBehaviour
{

	[SerializeField] private Transform statusContentRoot;
	[SerializeField] private GameObject statusEntryPrefab;
	/// <summary>
	/// Owns the spawned rows, so only rows created here are destroyed on the next rebuild.
	/// </summary>
	private readonly List<GameObject> spawnedEntries = new List<GameObject>();
	public void DisplayStatuses(BaseMember member)
	{
		ClearEntries();

		// Clearing comes first, so a null member leaves an empty list.
		if (member == null || statusContentRoot == null || statusEntryPrefab == null)
			return;

		foreach (var status in member.GetAllActiveStatuses())
		{
			// Statuses without header data, or flagged hidden, get no row.
			if (status?.Header?.Json == null || status.Header.Json.hidden)
				continue;

			var entry = Instantiate(statusEntryPrefab, statusContentRoot);
			spawnedEntries.Add(entry);

			var nameText = entry.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
			var valueText = entry.transform.Find("Value")?.GetComponent<TextMeshProUGUI>();
			var tooltipTarget = entry.GetComponent<FieldMenuTooltipTarget>();

			if (nameText != null)
				nameText.text = status.Header.Json.displayName;

			if (valueText != null)
			{
				// Example: 2.6 remaining turns shows "3"; 0.4 or null rounds to 0 and shows blank.
				int roundedValue = Mathf.RoundToInt(status.RemainingTurns ?? 0);
				valueText.text = roundedValue > 0 ? roundedValue.ToString() : "";
			}

			if (tooltipTarget != null)
			{
				tooltipTarget.tooltipDescription = LuaJsonOverrides.GetDescription<StatusJson>(status.Header, new StatusLua(status));

				var background = entry.transform.Find("Background")?.GetComponent<Image>();
				if (background != null)
				{
					tooltipTarget.ConfigureHoverBackground(background, background.color, Color.white);
				}
			}
		}
        
		AttachSnapper();
		ResetScrollPosition();
	}
	
	

	private void AttachSnapper()
	{
		ScrollRect scrollRect = statusContentRoot != null ? statusContentRoot.GetComponentInParent<ScrollRect>() : null;
		ScrollRectSnapToSelection.GetOrAdd(scrollRect);
	}
	
	private void ClearEntries()
	{
		foreach (var entry in spawnedEntries)
		{
			if (entry != null)
				Destroy(entry);
		}

		spawnedEntries.Clear();
	}

	private void ResetScrollPosition()
	{
		ScrollRect scrollRect = statusContentRoot != null ? statusContentRoot.GetComponentInParent<ScrollRect>() : null;
		if (scrollRect == null)
			return;

		// Forces layout first, so the content size includes the new rows before the scroll
		// position is set.
		Canvas.ForceUpdateCanvases();
		scrollRect.verticalNormalizedPosition = 1f;
		scrollRect.horizontalNormalizedPosition = 0f;
	}
	
}
