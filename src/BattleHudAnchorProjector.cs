/*
 * Keeps one lazily created projector that maps each source transform to a child proxy and places
 * the proxy using a shared pair of cameras. ProxyFor creates or reuses the proxy and projects it
 * at once, and LateUpdate reprojects each live pair every frame and prunes pairs whose source or
 * proxy is gone. The singleton stores the cameras, so the latest ProxyFor call sets them for every
 * proxy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Projects the screen position of a transform seen by a stage camera through the
/// caller's HUD camera onto a local proxy transform. Proxies are updated every
/// LateUpdate and discarded once their source or proxy has been destroyed.
/// </summary>
[DefaultExecutionOrder(-500)]
public class BattleHudAnchorProjector : MonoBehaviour
{
    private static BattleHudAnchorProjector instance;
    private readonly Dictionary<Transform, Transform> proxies = new Dictionary<Transform, Transform>();
    private readonly List<Transform> dead = new List<Transform>();
    private Camera stageCamera;
    private Camera hudCamera;

    public static Transform ProxyFor(Transform source, Camera stageCam, Camera hudCam)
    {
        if (instance == null)
        {
            var go = new GameObject("HudAnchorProjector");
            var scene = SceneManager.GetSceneByName("Battle");
            // If the Battle scene is not loaded, the object stays in the active scene.
            if (scene.IsValid() && scene.isLoaded) SceneManager.MoveGameObjectToScene(go, scene);
            instance = go.AddComponent<BattleHudAnchorProjector>();
        }

        instance.stageCamera = stageCam;
        instance.hudCamera = hudCam;
        // A destroyed proxy compares equal to null in Unity, so it is rebuilt under the same key.
        if (!instance.proxies.TryGetValue(source, out var proxy) || proxy == null)
        {
            proxy = new GameObject("HudAnchor:" + source.name).transform;
            proxy.SetParent(instance.transform, false);
            instance.proxies[source] = proxy;
        }

        instance.Project(source, proxy);
        return proxy;
    }

    private void LateUpdate()
    {
        dead.Clear();
        foreach (var pair in proxies)
        {
            if (pair.Key == null || pair.Value == null)
            {
                dead.Add(pair.Key);
                if (pair.Value != null) Destroy(pair.Value.gameObject);
            }
            else Project(pair.Key, pair.Value);
        }
        // Removal waits until after the loop because changing a Dictionary while enumerating it
        // throws.
        foreach (var source in dead) proxies.Remove(source);
    }

    private void Project(Transform source, Transform proxy)
    {
        // If either camera is missing, the proxy keeps its last position.
        if (stageCamera == null || hudCamera == null) return;
        var screen = stageCamera.WorldToScreenPoint(source.position);
        var hudTransform = hudCamera.transform;
        float forwardZ = hudTransform.forward.z;
        // This is the depth along the HUD camera's forward axis to world z = 0. A camera at z =
        // -10 facing +z gives 10 / 1 = 10. A near-zero forward z falls back to 10.
        float distance = Mathf.Abs(forwardZ) > 0.0001f ? -hudTransform.position.z / forwardZ : 10f;
        proxy.position = hudCamera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, distance));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
