// Stand-in for Unity UI's RectMask2D: clips nothing visually, but culls as Unity does: after each
// frame's updates, a graphic under it whose rectangle lies wholly outside the mask's is culled, and
// its onCullStateChanged hears each change.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class RectMask2D : UIBehaviour
    {
        private readonly HashSet<MaskableGraphic> culled = new HashSet<MaskableGraphic>();

        private void LateUpdate()
        {
            var mask = new Vector3[4];
            var item = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(mask);
            culled.RemoveWhere(g => g == null);
            foreach (var g in GetComponentsInChildren<MaskableGraphic>(false))
            {
                // A graphic under a nearer mask is that mask's to cull.
                if (!g.isActiveAndEnabled || g.GetComponentInParent<RectMask2D>() != this) continue;
                g.rectTransform.GetWorldCorners(item);
                bool outside = item[2].x < mask[0].x || item[0].x > mask[2].x || item[2].y < mask[0].y || item[0].y > mask[2].y;
                if (outside == culled.Contains(g)) continue;
                if (outside) culled.Add(g);
                else culled.Remove(g);
                g.onCullStateChanged.Invoke(outside);
            }
        }
    }
}
