/*
 * Looks up a bar's child objects named Fill, CpFill, Value and Text under a root; a missing child
 * leaves its field null, and a null root returns null.
 */
using TMPro;
using UnityEngine;

public class BattleBarWidget
{
	public Transform Fill;

	public Transform CpFill;

	public TMP_Text Value;

	public TMP_Text Text;

	public static BattleBarWidget Find(Transform root)
	{
		if (root == null)
		{
			return null;
		}
		return new BattleBarWidget
		{
			Fill = root.Find("Fill"),
			CpFill = root.Find("CpFill"),
			Value = root.Find("Value")?.GetComponent<TMP_Text>(),
			Text = root.Find("Text")?.GetComponent<TMP_Text>()
		};
	}
}
