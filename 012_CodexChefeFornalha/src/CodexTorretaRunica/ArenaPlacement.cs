/*
 * Validates spawn spots on the elevated arena floor. TrySurface drops a ray onto the named floor
 * collider to find the surface point and returns that collider as support. SpotClear then checks
 * that the space above the point holds no environment collider other than that support. The
 * overloads without a reason discard the message.
 */
using UnityEngine;

namespace CodexTorretaRunica
{
    internal static class ArenaPlacement
    {
        internal const string FloorName = "CampoMecanico_Arena_Piso";

        internal static bool TrySurface(Vector3 position, out Vector3 surface, out Collider support)
        {
            string ignored;
            return TrySurface(position, out surface, out support, out ignored);
        }

        internal static bool TrySurface(Vector3 position, out Vector3 surface, out Collider support, out string reason)
        {
            // The out values get defaults before any early return, so a failed call leaves surface
            // at the input position and support null.
            surface = position;
            support = null;
            reason = null;
            var floorObject = GameObject.Find(FloorName);
            var collider = floorObject == null ? null : floorObject.GetComponent<Collider>();
            if (collider == null) { reason = "Piso da arena ausente"; return false; }
            if (!collider.enabled || !collider.gameObject.activeInHierarchy)
            { reason = "Piso da arena inativo"; return false; }
            // Collider.Raycast tests only this floor collider. The ray starts at y 280 and reaches
            // 35 down, so only floor between y 245 and 280 can be hit.
            if (!collider.Raycast(new Ray(new Vector3(position.x, 280, position.z), Vector3.down), out RaycastHit hit, 35))
            { reason = "Ray sem contato com piso da arena em " + position.ToString(); return false; }
            if (hit.point.y <= 200)
            { reason = "Piso abaixo da area elevada"; return false; }
            int layer = collider.gameObject.layer;
            // The floor's layer bit must be in the environment mask; layer 11, for example, needs
            // bit 1<<11.
            if ((Global.GeneralEnvironmentMask & (1 << layer)) == 0)
            { reason = "Camada piso=" + layer + " fora da mascara ambiente=" + Global.GeneralEnvironmentMask; return false; }
            surface = hit.point;
            support = collider;
            return true;
        }

        internal static bool SpotClear(Vector3 floor, Collider support)
        {
            string ignored;
            return SpotClear(floor, support, out ignored);
        }

        internal static bool SpotClear(Vector3 floor, Collider support, out string reason)
        {
            reason = null;
            if (support == null) { reason = "Sem apoio validado"; return false; }
            // The capsule runs from 1.5 to 3.2 above the floor with radius 1.15, covering 0.35 to
            // 4.35 above it. Triggers are ignored, and the first non-support collider found fails
            // the spot.
            foreach (var overlap in Physics.OverlapCapsule(floor + Vector3.up * 1.5f,
                floor + Vector3.up * 3.2f, 1.15f, Global.GeneralEnvironmentMask,
                QueryTriggerInteraction.Ignore))
            {
                if (overlap != null && overlap != support)
                {
                    reason = "Corpo bloqueado por " + overlap.gameObject.name + " acima do pisoY=" + floor.y;
                    return false;
                }
            }
            return true;
        }
    }
}
