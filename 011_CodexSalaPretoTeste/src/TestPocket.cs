/*
 * Components that run the pocket room for local players. PocketPortal teleports a player who steps
 * within 1.5 m, and PocketSafety returns players who drop into a band below the room. The two
 * visibility components switch the room's renderers off unless a local player is above a height
 * threshold. All of them poll PocketState.LocalPlayers on short timers rather than every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SideLoader;

namespace CodexSalaPretoTeste
{
    internal sealed class PocketPortal : MonoBehaviour
    {
        internal Vector3 Destination;
        internal Quaternion DestinationRotation;
        private float _nextScan;
        private bool _teleporting;

        private void Update()
        {
            // Rechecks every 0.12 s, and never during a teleport or while CharacterManager is
            // missing.
            if (_teleporting || Time.time < _nextScan || CharacterManager.Instance == null) return;
            _nextScan = Time.time + .12f;
            foreach (Character character in PocketState.LocalPlayers)
            {
                if (character == null || !character.IsLocalPlayer || !character.Alive) continue;
                // Only the first player in range is sent; the return keeps a second coroutine from
                // starting in the same scan.
                if (Vector3.Distance(character.transform.position, transform.position) <= 1.5f)
                { StartCoroutine(Teleport(character)); return; }
            }
        }

        /// <summary>
        /// _teleporting blocks scans for 1.5 s of scaled time after the jump.
        /// </summary>
        private IEnumerator Teleport(Character character)
        {
            _teleporting = true;
            character.Teleport(Destination, DestinationRotation);
            yield return new WaitForSeconds(1.5f);
            _teleporting = false;
        }
    }

    internal sealed class PocketSafety : MonoBehaviour
    {
        internal Vector3 RoomCenter;
        internal Vector3 SafePosition;
        private float _nextScan;

        private void Update()
        {
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + .25f;
            foreach (Character character in PocketState.LocalPlayers)
            {
                if (character == null || !character.IsLocalPlayer || !character.Alive) continue;
                Vector3 offset = character.transform.position - RoomCenter;
                // Fires inside the room footprint between 30 and 4 m below RoomCenter; with a
                // center at y 500, a player at y 480 is moved and one at y 498 is not.
                if (Plugin.InPocketFootprint(offset) && character.transform.position.y > RoomCenter.y - 30f && character.transform.position.y < RoomCenter.y - 4f)
                    character.Teleport(SafePosition, Quaternion.identity);
            }
        }
    }

    internal sealed class PocketVisibility : MonoBehaviour
    {
        internal Vector3 RoomCenter;
        private Renderer[] _renderers;
        private Light[] _lights;
        private bool? _visible;
        private float _nextScan;

        /// <summary>
        /// Collects inactive children too, then applies the current state at once.
        /// </summary>
        private void Start()
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
            _lights = GetComponentsInChildren<Light>(true);
            Refresh();
        }

        private void Update()
        {
            if (Time.time < _nextScan) return; _nextScan = Time.time + .15f; Refresh();
        }

        /// <summary>
        /// Does nothing unless the answer changed; only renderers and lights above RoomCenter.y -
        /// 35 are switched, so lower children keep their own state.
        /// </summary>
        private void Refresh()
        {
            bool visible = PocketState.HasLocalPlayerAbove(RoomCenter.y - 35f);
            if (_visible.HasValue && _visible.Value == visible) return;
            _visible = visible;
            foreach (Renderer renderer in _renderers)
                if (renderer != null && renderer.transform.position.y > RoomCenter.y - 35f) renderer.enabled = visible;
            foreach (Light light in _lights)
                if (light != null && light.transform.position.y > RoomCenter.y - 35f) light.enabled = visible;
        }
    }

    internal sealed class NativePocketVisibility : MonoBehaviour
    {
        internal Vector3 RoomCenter;
        private Renderer[] _renderers;
        private bool? _visible;
        private float _nextScan;

        private void Start()
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
        }
        private void Update()
        {
            if (Time.time < _nextScan) return; _nextScan = Time.time + .2f;
            bool visible = PocketState.HasLocalPlayerAbove(RoomCenter.y - 35f);
            if (_visible.HasValue && _visible.Value == visible) return;
            _visible = visible;
            // Switches every renderer on the object, such as a spawned enemy, with no height
            // filter.
            foreach (Renderer renderer in _renderers) if (renderer != null) renderer.enabled = visible;
        }
    }

    internal static class PocketState
    {
        private static Character[] _players = new Character[0];
        private static float _nextRefresh;

        internal static Character[] LocalPlayers
        {
            get
            {
                // Rescans when the timer runs out or the first cached player was destroyed; the
                // next rescan comes 1.5 s later when players were found and 0.25 s later when none
                // were.
                if (Time.unscaledTime >= _nextRefresh || (_players.Length > 0 && _players[0] == null))
                {
                    List<Character> found = new List<Character>();
                    Character[] all = UnityEngine.Object.FindObjectsOfType<Character>();
                    for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].IsLocalPlayer) found.Add(all[i]);
                    _players = found.ToArray(); _nextRefresh = Time.unscaledTime + (_players.Length > 0 ? 1.5f : .25f);
                }
                return _players;
            }
        }

        internal static void Invalidate()
        {
            // Forces a rescan on the next read of LocalPlayers.
            _players = new Character[0]; _nextRefresh = 0f;
        }

        internal static bool HasLocalPlayerAbove(float minimumY)
        {
            Character[] players = LocalPlayers;
            // IsLocalPlayer is checked again because the cached array can be up to 1.5 s old.
            for (int i = 0; i < players.Length; i++)
                if (players[i] != null && players[i].IsLocalPlayer &&
                    players[i].transform.position.y > minimumY) return true;
            return false;
        }
    }
}
