/*
 * Hides every renderer under this object on each late update. The renderer list is re-collected
 * every 0.1 s for the first four seconds and every second after that, so renderers added later
 * also get disabled.
 */
using BepInEx;
using SideLoader;
using System.Collections.Generic;
using UnityEngine;

namespace CodexChefeFornalha
{
    internal sealed class InvisibleReceiver : MonoBehaviour
    {
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private float _refresh;
        /// <summary>
        /// A negative value means no frame has run yet; the first LateUpdate stamps the start time.
        /// </summary>
        private float _started = -1;
        private void LateUpdate()
        {
            if (_started < 0) _started = Time.unscaledTime;
            if (Time.unscaledTime >= _refresh)
            {
                GetComponentsInChildren(true, _renderers);
                _refresh = Time.unscaledTime + (Time.unscaledTime - _started < 4 ? 0.1f : 1f);
            }
            foreach (var renderer in _renderers) if (renderer != null && renderer.enabled) renderer.enabled = false;
        }
    }
}
