/*
 * Hides every renderer under its object on each LateUpdate. It rescans the children every 0.15 s
 * for the first 4 s and every 1 s after that, so renderers added later are switched off too.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CodexColiseumEnemies
{
    internal sealed class InvisibleReceiver : MonoBehaviour
    {
        private readonly List<Renderer> _renderers = new List<Renderer>(); private float _next, _started = -1f;
        private void LateUpdate()
        { if (_started < 0) _started = Time.unscaledTime; if (Time.unscaledTime >= _next) { GetComponentsInChildren(true, _renderers); _next = Time.unscaledTime + (Time.unscaledTime - _started < 4f ? 0.15f : 1f); }
          foreach (Renderer renderer in _renderers) if (renderer != null) renderer.enabled = false; }
    }
}
