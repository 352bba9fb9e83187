using System;
using System.Collections.Generic;
using BraneNo.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BraneNo.UI;

// The panel's 3D avatar: an offscreen camera renders the local player into a RenderTexture shown
// in a RawImage. The player's renderers are moved to an otherwise unused layer only while that
// camera renders, so it sees nothing but the character.
internal static class CharacterPreview
{
  private const int TextureWidth = 512;
  private const int TextureHeight = 768;
  private const float MinDistance = 1.6f;
  private const float MaxDistance = 4.5f;
  private static Camera s_camera;
  private static RenderTexture s_texture;
  private static int s_layer = -1;

  // Orbit state. Yaw is the horizontal angle around the avatar, distance the zoom; dragging and the
  // scroll wheel feed them through PreviewControls.
  private static float s_yaw;
  private static float s_distance = 3.4f;
  private static float s_nextScan;  // time of the next renderer scan
  private static readonly List<Renderer> s_renderers = new();
  private static readonly List<int> s_layers = new();

  internal static RawImage CreateView(Transform parent, float x, float y, float width, float height)
  {
    EnsureTexture();
    var node = UiKit.Rect("CharacterPreview", parent);
    UiKit.Place(node, x, y, width, height);
    // The rectangle takes the mouse; PreviewControls below claims the drag that rotates it.
    var view = node.gameObject.AddComponent<RawImage>();
    view.texture = s_texture;
    view.raycastTarget = true;
    // Portrait by construction: however the caller sizes the node, the rectangle keeps the
    // texture's 2:3 aspect, so the figure scales uniformly instead of being squashed along one axis.
    const float aspect = TextureWidth / (float)TextureHeight;
    // A 300 by 300 request gives 200 by 300; a 200 by 600 request gives 200 by 300.
    if (width / height > aspect)
    {
      node.sizeDelta = new Vector2(height * aspect, height);
    }
    else
    {
      node.sizeDelta = new Vector2(width, width / aspect);
    }
    node.gameObject.AddComponent<PreviewControls>();
    return view;
  }

  // ---- render gate: the panel drives it; Begin/End bracket visibility -------------

  internal static void Begin()
  {
    EnsureTexture();
    if (s_layer < 0)
    {
      s_layer = FindFreeLayer();
    }
    if (s_camera == null)
    {
      var go = new GameObject("BraneNoPreviewCamera");
      // The camera outlives scene loads; the culling hooks below are added only once, when it is
      // created.
      Object.DontDestroyOnLoad(go);
      s_camera = go.AddComponent<Camera>();
      s_camera.clearFlags = CameraClearFlags.SolidColor;
      // Alpha 0 lets the panel show through around the figure.
      s_camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
      s_camera.fieldOfView = 34f;
      s_camera.nearClipPlane = 0.1f;
      s_camera.farClipPlane = 12f;
      // A low depth makes it render before the main camera each frame.
      s_camera.depth = -50f;
      s_camera.allowHDR = false;
      s_camera.targetTexture = s_texture;
      // Sees only the borrowed layer, onto which the player's renderers are moved during its own
      // cull.
      s_camera.cullingMask = 1 << s_layer;
      Camera.onPreCull += OnPreCull;
      Camera.onPostRender += OnPostRender;
    }
    // Zero forces a renderer scan on the first Tick after opening.
    s_nextScan = 0f;
    s_camera.enabled = true;
    Tick();
  }

  internal static void End()
  {
    if (s_camera != null)
    {
      s_camera.enabled = false;
    }
  }

  // ---- orbit: mouse input from PreviewControls, placement each frame --------------

  internal static void Rotate(float degrees) { s_yaw += degrees; }

  // Wheel up (positive delta) zooms in: shrinking the distance pulls the camera along its own ray.
  internal static void Zoom(float delta) { s_distance = Mathf.Clamp(s_distance - delta * 0.4f, MinDistance, MaxDistance); }

  internal static void Tick()
  {
    var player = Player.m_localPlayer;
    if (s_camera == null || !s_camera.enabled)
    {
      return;
    }
    if (player == null)
    {
      End();
      return;
    }
    var root = player.transform;
    // Circle around the avatar's own forward axis rotated by the drag angle, looking at its chest.
    var center = root.position + Vector3.up * 1f;
    var dir = Quaternion.Euler(0f, s_yaw, 0f) * root.forward;
    // The camera sits 0.25 above the chest point so it looks slightly down at the figure.
    s_camera.transform.position = center + dir * s_distance + Vector3.up * 0.25f;
    s_camera.transform.LookAt(center);
    // The list of active renderers is refreshed twice a second rather than every frame.
    if (Time.unscaledTime >= s_nextScan)
    {
      s_nextScan = Time.unscaledTime + 0.5f;
      s_renderers.Clear();
      // Inactive children are skipped; renderers enabled between scans appear at the next one.
      player.GetComponentsInChildren(false, s_renderers);
    }
  }

  // ---- layer swap, pre-cull/post-render only for the preview camera ----------

  private static void OnPreCull(Camera camera)
  {
    if (camera != s_camera || s_layer < 0)
    {
      return;
    }
    s_layers.Clear();
    foreach (var renderer in s_renderers)
    {
      if (renderer == null)
      {
        // A placeholder keeps the saved layers aligned with the renderer list by index.
        s_layers.Add(-1);
        continue;
      }
      s_layers.Add(renderer.gameObject.layer);
      renderer.gameObject.layer = s_layer;
    }
  }

  private static void OnPostRender(Camera camera)
  {
    if (camera != s_camera)
    {
      return;
    }
    // Both bounds are checked in case the renderer list was rescanned between cull and render.
    for (int i = 0; i < s_renderers.Count && i < s_layers.Count; i++)
    {
      if (s_renderers[i] != null && s_layers[i] >= 0)
      {
        // Restores each renderer to the layer it had before the cull, so the main camera sees it
        // as usual.
        s_renderers[i].gameObject.layer = s_layers[i];
      }
    }
    s_layers.Clear();
  }

  private static int FindFreeLayer()
  {
    // An unnamed layer is taken as free, scanned from the top down to 8.
    for (int i = 31; i >= 8; i--)
    {
      // Layers 0 to 7 are never considered; an unnamed layer could still be used by something that
      // does not name it.
      if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
      {
        return i;
      }
    }
    Plugin.Log.LogWarning("Gearhold preview: no free layer found, the preview may show the surroundings.");
    // Falling back to 31 means other objects on that layer will be rendered too.
    return 31;
  }

  private static void EnsureTexture()
  {
    if (s_texture == null)
    {
      // 24 bits of depth so the avatar's own surfaces occlude correctly; two-sample antialiasing.
      s_texture = new RenderTexture(TextureWidth, TextureHeight, 24, RenderTextureFormat.ARGB32) { name = "BraneNoPreview", antiAliasing = 2 };
    }
  }
}

// Mouse orbit for the preview node: horizontal drag turns the figure (pitch stays fixed), the
// scroll wheel zooms between the close-up and the whole-figure distance.
internal sealed class PreviewControls : MonoBehaviour, IDragHandler, IScrollHandler
{
  /// <summary>
  /// 0.6 degrees per pixel of horizontal drag; vertical movement is ignored.
  /// </summary>
  public void OnDrag(PointerEventData eventData) { CharacterPreview.Rotate(eventData.delta.x * 0.6f); }
  public void OnScroll(PointerEventData eventData) { CharacterPreview.Zoom(eventData.scrollDelta.y); }
}

// Inert pointer sink for panel areas that should take clicks without reacting to them.
internal sealed class ClickSink : MonoBehaviour, IPointerClickHandler { public void OnPointerClick(PointerEventData eventData) { } }
