/*
 * Keeps an invisible screen-space overlay panel over an IMGUI window's rectangle, so UI raycasts
 * there hit the panel instead of whatever lies underneath. Sync builds the canvas on its first
 * visible call, toggles it active, and moves the panel only when the rect changes. After Dispose,
 * Sync does nothing and nothing is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TSCustomLut
{
    internal sealed class WindowInputBlocker : System.IDisposable
    {
        /// <summary>
        /// Overlay canvases are drawn and raycast by sortingOrder, so this high value puts the
        /// blocker above canvases with a lower order.
        /// </summary>
        private const int BlockerSortingOrder = 32700;

        private GameObject _canvasGo;
        private RectTransform _panelRect;
        private Rect _lastRect;
        private bool _visible;
        private bool _disposed;

        private void EnsureCreated()
        {
            if (_disposed || _canvasGo != null)
            {
                return;
            }

            _canvasGo = new GameObject("TSCustomLut_InputBlocker");
            _canvasGo.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_canvasGo);

            var canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = BlockerSortingOrder;

            _canvasGo.AddComponent<GraphicRaycaster>();

            var panelGo = new GameObject("BlockerRect");
            panelGo.hideFlags = HideFlags.HideAndDontSave;
            panelGo.transform.SetParent(_canvasGo.transform, false);

            _panelRect = panelGo.AddComponent<RectTransform>();
            // Anchor and pivot sit at the canvas's top-left corner, so the anchored position maps
            // directly from IMGUI's top-left origin.
            _panelRect.anchorMin = new Vector2(0f, 1f);
            _panelRect.anchorMax = new Vector2(0f, 1f);
            _panelRect.pivot = new Vector2(0f, 1f);

            panelGo.AddComponent<CanvasRenderer>().cullTransparentMesh = false;

            Image img = panelGo.AddComponent<Image>();
            // The image is fully transparent but is still a raycast target, so it blocks clicks
            // without drawing anything.
            img.color = Color.clear;
            img.raycastTarget = true;

            // The canvas starts hidden, and _visible tracks its active state so that Sync calls
            // SetActive only when visibility changes.
            _canvasGo.SetActive(false);
            _visible = false;
        }

        public void Sync(bool visible, Rect imguiRect)
        {
            if (_disposed)
            {
                return;
            }

            if (!visible)
            {
                if (_canvasGo != null && _visible)
                {
                    _canvasGo.SetActive(false);
                    _visible = false;
                }

                return;
            }

            EnsureCreated();

            if (_canvasGo == null || _panelRect == null)
            {
                return;
            }

            if (!_visible)
            {
                _canvasGo.SetActive(true);
                _visible = true;
            }

            if (_lastRect != imguiRect)
            {
                _lastRect = imguiRect;

                // IMGUI y grows downward while anchored y grows upward, so y is negated: a rect at
                // (100, 50) sized 300x200 gives position (100, -50) and size (300, 200).
                _panelRect.anchoredPosition = new Vector2(imguiRect.x, -imguiRect.y);
                _panelRect.sizeDelta = new Vector2(imguiRect.width, imguiRect.height);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_canvasGo != null)
            {
                Object.Destroy(_canvasGo);
                _canvasGo = null;
            }

            _panelRect = null;
            _visible = false;
        }
    }
}
