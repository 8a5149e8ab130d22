/*
 * Drives one spawned resident from LateUpdate. Every 0.4 s it refreshes proximity, visibility,
 * activity and ground support from the nearest local player. It then either hands the frame to
 * CourierWalking (role 3) or follows a NavMesh path between the plan's stops with its own
 * CharacterController moves. A path is accepted only after surface, clearance, height and plan
 * checks. Any failure, or 2 s of being stuck, leaves the resident standing until a later retry.
 */
namespace CodexCidadeViva;
using System;
using UnityEngine;

// Rotina do morador; o correio delega a caminhada a CourierWalking.
[DefaultExecutionOrder(25000)]
internal sealed class ResidentRoutine : MonoBehaviour {
	internal int Role;
	internal NodeCanvas.DialogueTrees.DialogueTreeController Dialogue;
	private Character body; private CharacterController motor; private Renderer[] renderers; private ResidentPlan plan;
	private UnityEngine.AI.NavMeshPath path = new UnityEngine.AI.NavMeshPath(); private Vector3[] corners; private int corner, stop;
	private float waitUntil, nextCheck, nextPath, stuckTime, nextWarning; private Vector3 lastPosition;
	private bool active, near, supported = true;
	private CourierWalking courier;
	/// <summary>
	/// Must run once after spawn. It switches off the body's own control and its NavMeshAgent so
	/// that only this component moves it. It places the capsule bottom 0.12 m below the transform,
	/// matching the 0.12 m lift used when spawning. It throws if there is no CharacterController.
	/// </summary>
	internal void Setup(Character character, int role) {
		body = character; Role = role; plan = TownPlan.Residents[role]; motor = body.CharacterController;
		if (motor == null) throw new InvalidOperationException("CharacterController nativo ausente");
		if (body.CharacterControl != null) body.CharacterControl.enabled = false; UnityEngine.AI.NavMeshAgent a = body.GetComponent<UnityEngine.AI.NavMeshAgent>(); if (a != null) a.enabled = false;
		body.Animator.applyRootMotion = false; motor.enabled = true; Vector3 center = motor.center; center.y = motor.height * .5f - 0.12f; motor.center = center;
		body.ResetCastType(); body.ForceBackToLocomotion(); renderers = GetComponentsInChildren<Renderer>(true); lastPosition = transform.position; waitUntil = Time.time + TownPlan.WaitSeconds(Role, 0, Plugin.Instance.Night);
		if (Role == 3) courier = new CourierWalking(body, motor);
	}
	private void LateUpdate() {
		Plugin p = Plugin.Instance; if (body == null || p == null || motor == null) return;
		float d = p.DistanceSquared(transform.position);
		if (Time.unscaledTime >= nextCheck) {
			// Within 3.8 m of a player the resident stands still. With no players the distance is
			// infinity, so near is false and the renderers hide, since 230 m is exceeded.
			nextCheck = Time.unscaledTime + .4f; near = d < 3.8f * 3.8f;
			// The courier checks its support with WorldGround; the other residents check it only
			// against the central floor collider.
			supported = Role == 3 ? WorldGround.Try(transform.position, out Vector3 z, out Collider za) : Plugin.Surface(transform.position, out Vector3 floor, out Collider support);
			bool visible = d < 230f * 230f; foreach (Renderer r in renderers) if (r != null && r.enabled != visible) r.enabled = visible;
			bool talking = Dialogue != null && Dialogue.isRunning; active = Role == 3 ? p.Gameplay && !talking && d <= 650f * 650f : TownPlan.AwakeNear(d, p.Gameplay, talking);
		}
		if (!p.Gameplay || !active || near || !supported) { body.SetAnimMove(0, 0); return; }
		if (courier != null) { courier.Tick(); return; }
		if (Time.time < waitUntil) { body.SetAnimMove(0, 0); return; }
		if (corners == null) {
			if (Time.unscaledTime < nextPath) { body.SetAnimMove(0, 0); return; }
			// The retry delay grows with role: 8 s for role 0 and 11 s for role 2.
			nextPath = Time.unscaledTime + 8f + Role * 1.5f; int goal = TownPlan.NextStop(stop, plan.Stops.GetLength(0));
			// The target must be on the central floor and clear. Both ends must snap onto the
			// NavMesh within 1.5 m and stay within 0.65 m of their real heights, and the path must
			// be complete; otherwise nothing moves until nextPath.
			if (!Plugin.Surface(Plugin.World(plan.Stops[goal, 0], plan.Stops[goal, 1]), out Vector3 target, out Collider targetSupport) || !Plugin.ClearBody(target, targetSupport, body) || !UnityEngine.AI.NavMesh.SamplePosition(transform.position, out UnityEngine.AI.NavMeshHit origin, 1.5f, -1) || !UnityEngine.AI.NavMesh.SamplePosition(target, out UnityEngine.AI.NavMeshHit end, 1.5f, -1) || Math.Abs(origin.position.y - transform.position.y) > 0.65f || Math.Abs(end.position.y - target.y) > 0.65f || !UnityEngine.AI.NavMesh.CalculatePath(origin.position, end.position, -1, path) || path.status != UnityEngine.AI.NavMeshPathStatus.PathComplete) {
				body.SetAnimMove(0, 0); if (Time.unscaledTime >= nextWarning) { nextWarning = Time.unscaledTime + 30f; p.Log("ROTA AGUARDANDO " + plan.Name + ";diálogo permanece disponível;sem teleporte de caminhada."); } return;
			}
			// Every corner must stay within 0.65 m of the target height and inside the plan's
			// allowed area, using the same origin offset that World adds.
			Vector3[] route = path.corners; bool safe = true; foreach (Vector3 item in route) if (Math.Abs(item.y - target.y) > 0.65f || !TownPlan.PathPointAllowed(Role, item.x - 1783f, item.z - 1796.7f)) safe = false;
			if (!safe) { body.SetAnimMove(0, 0); return; }
			// stop becomes the goal as soon as the path is accepted, so the arrival wait uses the
			// new stop.
			corners = route; corner = 0; stop = goal; stuckTime = 0f;
		}
		// Chegar a um canto real pula para o seguinte.
		while (corner < corners.Length) { Vector3 ahead = Horizontal(corners[corner] - transform.position); if (ahead.sqrMagnitude >= .16f) break; corner++; }
		// At the end of the path the wait comes from TownPlan for that stop and the time of day;
		// role 0 then turns to yaw 180.
		if (corner >= corners.Length) { corners = null; waitUntil = Time.time + TownPlan.WaitSeconds(Role, stop, p.Night); body.SetAnimMove(0, 0); if (Role == 0) transform.rotation = Quaternion.Euler(0, 180f, 0); return; }
		Vector3 toCorner = Horizontal(corners[corner] - transform.position); Vector3 direction = toCorner.normalized; float dt = Mathf.Min(Time.deltaTime, .05f);
		transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction), 140f * dt);
		// The walk is a fixed 1.15 m/s with a constant 1 m/s downward push.
		motor.Move((direction * 1.15f + Vector3.down) * dt); Vector3 delta = Horizontal(transform.position - lastPosition); float distance = delta.magnitude; lastPosition = transform.position;
		// Horizontal progress under 0.1 m/s adds to stuckTime; any real progress resets it to
		// zero.
		body.SetAnimMove(0, dt > 0f ? Mathf.Min(1.4f, distance / dt) : 0f); stuckTime = distance < dt * .1f ? stuckTime + dt : 0f;
		// After 2 s stuck the path is dropped, and a new one is tried after 5 s once nextPath also
		// allows.
		if (stuckTime > 2f) { corners = null; waitUntil = Time.time + 5f; body.SetAnimMove(0, 0); }
	}
	private static Vector3 Horizontal(Vector3 position) { position.y = 0; return position; }
	/// <summary>
	/// Topic 3 also triggers the landmarks' celebration before the answer is chosen.
	/// </summary>
	internal string Reply(int topic) { if (topic == 3) Plugin.Instance?.Landmarks?.Celebrate(); return TownPlan.Answer(Role, topic, Plugin.Instance != null && Plugin.Instance.Night); }
	private void OnDisable() { if (body != null && body.Animator != null) body.SetAnimMove(0, 0); }
}
