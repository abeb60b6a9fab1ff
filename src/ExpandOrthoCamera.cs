using UnityEngine;

/// <summary>
/// Keeps the battle's designed view whole on any screen: an orthographic camera is zoomed out past
/// its design size when the screen is narrower than the design aspect, never zoomed in.
/// </summary>
[RequireComponent(typeof(Camera))]
public class ExpandOrthoCamera : MonoBehaviour
{
    [SerializeField] private float designSize = 5.4f;
    [SerializeField] private float designAspect = 16f / 9f;

    /// <summary>The orthographic size the battle layout was designed for.</summary>
    public float DesignSize => designSize;

    private void LateUpdate()
    {
        var cam = GetComponent<Camera>();
        if (cam == null || Screen.width <= 0 || Screen.height <= 0) return;
        float aspect = (float)Screen.width / Screen.height;
        cam.orthographicSize = aspect < designAspect ? designSize * designAspect / aspect : designSize;
    }
}
