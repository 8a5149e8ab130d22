/*
 * Walks the courier between its stops without a navmesh. Each leg is planned once as straight-line
 * samples every 2 m, and every sample must pass the plan check, have real ground under it and
 * leave room for the body. The leg is then followed with CharacterController moves.
 * ResidentRoutine calls Tick each frame, and Tick keeps its own timers, so a failed check only
 * parks the courier until a later retry.
 */
namespace CodexCidadeViva;
using UnityEngine;

// Caminhada do correio: cada canto é uma posição de física aprovada pelo mapa
// (TownPlan.PathPointAllowed), com apoio real sob o corpo e espaço livre para ele.
// Se o piso, o espaço ou o trecho falham, o entregador espera—não teleporta.
internal sealed class CourierWalking {
	private readonly Character body;
	private readonly CharacterController motor;
	/// <summary>
	/// Rows are stops; columns 0 and 1 are offsets that Plugin.World turns into world positions.
	/// </summary>
	private readonly float[,] stops = TownPlan.Residents[3].Stops;
	private int stop;
	private int destination;
	private int direction = 1;
	private Vector3[] path;
	private int corner;
	private float vertical = -2f;
	private float waitUntil;
	private float nextTry;
	private float nextWarning;
	private float nextProbe;

	/// <summary>
	/// No leg is attempted until 4 s of scaled time have passed.
	/// </summary>
	internal CourierWalking(Character body, CharacterController motor) { this.body = body; this.motor = motor; waitUntil = Time.time + 4f; }

	internal void Tick() {
		if (Time.time < waitUntil) { body.SetAnimMove(0f, 0f); return; }
		if (path == null) {
			if (Time.unscaledTime < nextTry) { body.SetAnimMove(0f, 0f); return; }
			nextTry = Time.unscaledTime + 4f;
			// CourierNext can change next through ref, but direction keeps its old value unless
			// the whole leg passes every check.
			int next = direction;
			destination = TownPlan.CourierNext(stop, ref next);
			Vector3 target = Plugin.World(stops[destination, 0], stops[destination, 1]);
			Vector3 origin = body.transform.position;
			Vector3 span = target - origin; span.y = 0f;
			// There is one sample per started 2 m: a 5 m leg gives ceil(2.5) = 3 corners, at 1/3,
			// at 2/3 and at the stop itself.
			int steps = Mathf.Max(1, Mathf.CeilToInt(span.magnitude / 2f));
			Vector3[] route = new Vector3[steps];
			bool ready = true;
			float expected = origin.y - 0.12f; // solo atual do morador
			for (int i = 0; i < steps; i++) {
				Vector3 guess = Vector3.Lerp(origin, target, (i + 1f) / steps);
				// Plan coordinates are the world position minus the same origin that World adds.
				// Each floor must lie within 0.55 m of the previous one, so one sample on a ledge
				// rejects the whole leg.
				if (!TownPlan.PathPointAllowed(3, guess.x - 1783f, guess.z - 1796.7f) || !WorldGround.Try(guess, out Vector3 floor, out Collider support) || Mathf.Abs(floor.y - expected) > 0.55f || !Plugin.ClearBody(floor, support, body)) { ready = false; break; }
				// Corners sit 0.12 m above the floor, matching the lift used at spawn and the
				// controller center set in Setup.
				route[i] = floor + Vector3.up * 0.12f;
				expected = floor.y;
			}
			if (!ready) { WaitForPath(); return; }
			direction = next; path = route; corner = 0; nextProbe = 0f;
			Plugin.Instance.Log("CAIO TRECHO " + stop + "->" + destination + ";sentido=" + (direction > 0 ? "Vale Manso" : "cidade") + ";apoio real/sem teleportes.");
		}
		Vector3 current = body.transform.position;
		Vector3 to = path[corner] - current; to.y = 0f;
		// 0.16 squared is a horizontal radius of 0.4 m.
		if (to.sqrMagnitude < .16f) {
			corner++;
			// The first and last stops pause for 18 s; intermediate stops pause for only 0.15 s.
			if (corner == path.Length) { stop = destination; path = null; waitUntil = Time.time + (stop == 0 || stop == stops.GetLength(0) - 1 ? 18f : .15f); body.SetAnimMove(0f, 0f); if (stop == 0 || stop == stops.GetLength(0) - 1) Plugin.Instance.Log("CAIO CHEGOU " + (stop == 0 ? "cidade" : "Vale Manso") + ";pausa18s."); return; }
			to = path[corner] - current; to.y = 0f;
		}
		// Capping dt at 0.05 s keeps a frame hitch from becoming one long step.
		float dt = Mathf.Min(Time.deltaTime, .05f); if (dt <= 0f) return;
		Vector3 heading = to.normalized;
		// Every 0.12 s the ground 0.8 m ahead is re-checked; losing it drops the leg and waits 3 s
		// before replanning.
		if (Time.unscaledTime >= nextProbe) {
			nextProbe = Time.unscaledTime + .12f;
			if (!WorldGround.Try(current + heading * 0.8f, out Vector3 floor, out Collider support) || !Plugin.ClearBody(floor, support, body)) { path = null; waitUntil = Time.time + 3f; WaitForPath(); return; }
		}
		body.transform.rotation = Quaternion.RotateTowards(body.transform.rotation, Quaternion.LookRotation(heading), 180f * dt);
		// While grounded there is a steady -2 push; in the air, fall speed grows by 18 per second
		// down to -12.
		vertical = motor.isGrounded ? -2f : Mathf.Max(-12f, vertical - 18f * dt);
		// Speed is min(2.2, remaining/dt), so the last step ends on the corner instead of passing
		// it.
		motor.Move((heading * Mathf.Min(2.2f, to.magnitude / dt) + Vector3.up * vertical) * dt);
		Vector3 delta = body.transform.position - current; delta.y = 0f;
		body.SetAnimMove(0f, Mathf.Min(1.4f, delta.magnitude / dt));
		// Progress below 0.08 m/s counts as blocked and forces a replan 3 s later.
		if (delta.magnitude < dt * .08f) { path = null; waitUntil = Time.time + 3f; WaitForPath(); }
	}

	/// <summary>
	/// Warnings are limited to one every 25 s of unscaled time.
	/// </summary>
	private void WaitForPath() { body.SetAnimMove(0f, 0f); if (Time.unscaledTime < nextWarning) return; nextWarning = Time.unscaledTime + 25f; Plugin.Instance.Log("CAIO AGUARDANDO trecho " + stop + "->" + destination + ";piso/espaco ainda indisponível;nao pula etapas."); }
}
