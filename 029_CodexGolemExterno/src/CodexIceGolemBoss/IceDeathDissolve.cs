/*
 * Plays a dissolve over every child renderer once the bound character dies. Initialize subscribes
 * to OnDeath and disables the component. Begin records the start time and enables Update, which
 * ramps _Dissolve through one shared property block over 1.8 seconds and then switches itself off.
 */
using UnityEngine;

namespace CodexIceGolemBoss
{
    internal sealed class IceDeathDissolve : MonoBehaviour
    {
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private Character _body;
        private Renderer[] _renderers;
        private float _started;

        internal void Initialize(Character body)
        {
            _body = body;
            _renderers = GetComponentsInChildren<Renderer>(true);
            body.OnDeath += Begin;
            enabled = false; // begin only on the actual death event
        }

        private void Begin()
        {
            // Only the first death event starts the ramp; repeats while it is running do not reset
            // the timer.
            if (!enabled) { _started = Time.time; enabled = true; }
        }

        private void Update()
        {
            var amount = Mathf.Clamp01((Time.time - _started) / 1.8f);
            // Scaled so the end value slightly exceeds 1; for example, at 0.9 s the amount is 0.5,
            // which gives 0.505.
            _properties.SetFloat("_Dissolve", amount * 1.01f);
            foreach (var renderer in _renderers)
                if (renderer != null) renderer.SetPropertyBlock(_properties);
            if (amount >= 1f) enabled = false;
        }

        private void OnDestroy()
        {
            if (_body != null) _body.OnDeath -= Begin;
        }
    }
}
