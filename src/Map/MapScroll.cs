using System.Collections;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// Moves the map's content under the camera: panned by the player, or centred on a node either
    /// at once or in a glide that callers can wait for.
    /// </summary>
    public class MapScroll : MonoBehaviour
    {
        /// <summary>
        /// Bumped by each new centring, so an older glide ends on its own (letting anything that
        /// waits on it go on) instead of being stopped.
        /// </summary>
        private int glideVersion;

        /// <summary>Moves the view by <paramref name="delta"/>: the content moves the other way.</summary>
        public void Pan(Vector2 delta)
        {
            transform.localPosition -= new Vector3(delta.x, delta.y, 0f);
        }

        public void CenterOnImmediate(Vector3 worldPosition)
        {
            glideVersion++;
            transform.localPosition += OffsetToCentre(worldPosition);
        }

        public Coroutine CenterOnAnimated(Vector3 worldPosition, float duration)
        {
            glideVersion++;
            return StartCoroutine(Glide(transform.localPosition + OffsetToCentre(worldPosition), duration, glideVersion));
        }

        private IEnumerator Glide(Vector3 target, float duration, int version)
        {
            Vector3 start = transform.localPosition;
            for (float t = 0f; t < duration && version == glideVersion; t += Time.unscaledDeltaTime)
            {
                float k = t / duration;
                // Eased in and out, so the glide starts and stops softly.
                k = k * k * (3f - 2f * k);
                transform.localPosition = Vector3.Lerp(start, target, k);
                yield return null;
            }
            if (version == glideVersion)
                transform.localPosition = target;
        }

        /// <summary>How far the content must move for the point to sit where the camera looks.</summary>
        private static Vector3 OffsetToCentre(Vector3 worldPosition)
        {
            Vector3 centre = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            return new Vector3(centre.x - worldPosition.x, centre.y - worldPosition.y, 0f);
        }
    }
}
