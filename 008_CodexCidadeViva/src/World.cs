/*
 * Plugin entry point that builds the four resident templates through SideLoader. While the player
 * is in the town scene, it spawns each resident at its first stop, builds the landmarks and ticks
 * the finds. Update rescans players every 0.4 s, but building and spawning are skipped on
 * non-master clients and beyond 140 m of the town origin. Create runs one coroutine at a time,
 * guarded by the creating flag and by a generation token that Cleanup bumps on every non-additive
 * scene load. World, Surface and ClearBody are the shared coordinate, ground and clearance helpers
 * used by the residents and the courier.
 */
namespace CodexCidadeViva;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[BepInEx.BepInPlugin("codex.outward.cidade.viva", "Codex - Vida nas Muralhas", "1.1.2")]
[BepInEx.BepInDependency("com.sinai.SideLoader", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
[BepInEx.BepInDependency("codex.outward.sala.preto.teste", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BepInEx.BaseUnityPlugin {
	internal static Plugin Instance;
	internal bool Gameplay { get; private set; }
	internal bool Night { get { return TOD_Sky.Instance != null && TOD_Sky.Instance.Initialized && TOD_Sky.Instance.IsNight; } }
	internal TownLandmarks Landmarks;
	/// <summary>
	/// The arrays below are indexed by role, matching TownPlan.Residents.
	/// </summary>
	private const int ActiveResidentCount = 4;
	private static Collider centralFloor;
	private SideLoader.SL_Character[] templates = new SideLoader.SL_Character[ActiveResidentCount];
	private Character[] bodies = new Character[ActiveResidentCount];
	private bool[] ready = new bool[ActiveResidentCount];
	private float[] retry = new float[ActiveResidentCount];
	private List<Character> players = new List<Character>();
	/// <summary>
	/// generation is the token that Create compares against to notice a Cleanup.
	/// </summary>
	private float nextScan, nextBuild; private bool creating; private int generation; private readonly WorldFinds finds = new WorldFinds();
	private void Awake() {
		// Prepare runs now if packs are already loaded, and on the SideLoader event otherwise.
		Instance = this; SideLoader.SL.OnPacksLoaded += Prepare; UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
		if (SideLoader.SL.PacksLoaded) Prepare(); Log("1.1.1;moradores e dialogos locais;perfil Deck limitado quando compilado para teste.");
	}
	/// <summary>
	/// Templates already built are skipped, so a repeated pack load reuses them. Visual indices
	/// depend on role; for example, role 1 gets skin 2, head 3 and hair colour 7.
	/// </summary>
	private void Prepare() { for (int role = 0; role < templates.Length; role++) if (templates[role] == null) { ResidentPlan item = TownPlan.Residents[role]; SideLoader.SL_Character template = new SideLoader.SL_Character { UID = item.Uid, Name = item.Name, SaveType = SideLoader.CharSaveType.None, SceneToSpawn = "", StartingPose = Character.SpellCastType.NONE, Scale = Vector3.one, StartSheathed = true, DestroyOnDeath = false, Faction = Character.Factions.NONE, Health = 500f, HealthRegen = 0f, Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1, Chest_ID = item.Chest, Boots_ID = item.Boots, Backpack_ID = -1, CharacterVisualsData = new SideLoader.SL_Character.VisualData { Gender = item.Female ? Character.Gender.Female : Character.Gender.Male, SkinIndex = role == 3 ? 2 : role == 2 ? 1 : 1 + role, HeadVariationIndex = role == 3 ? 4 : role == 2 ? 2 : 2 + role, HairStyleIndex = item.Female ? 8 : 3, HairColorIndex = role == 2 || role == 3 ? 6 : 6 + role }, LootableOnDeath = false, DropWeapons = false, DropPouchContents = false, AutoTeleportWhenFar = false }; template.ApplyTemplate(); templates[role] = template; } finds.Prepare(); }
	/// <summary>
	/// An additive load keeps the residents; any other scene load tears everything down.
	/// </summary>
	private void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode) { if (mode != UnityEngine.SceneManagement.LoadSceneMode.Additive) Cleanup(); }
	private void Update() {
		// Gameplay is true only in the named scene, after loading is done and while gameplay is
		// not paused.
		NetworkLevelLoader loader = NetworkLevelLoader.Instance; Gameplay = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "OCK_codexfendacitadel" && loader != null && loader.IsOverallLoadingDone && !loader.IsGameplayPaused;
		float now = Time.unscaledTime; if (now < nextScan) return; nextScan = now + .4f; players.Clear();
		// DistanceSquared reads only this list, so its data is at most 0.4 s old.
		if (CharacterManager.Instance != null) CharacterManager.Instance.FindCharactersInRange(new Vector3(1783f, 255f, 1796.7f), 650f, ref players);
		if (Landmarks != null) Landmarks.Show(DistanceSquared(new Vector3(1783f, 255f, 1796.7f)) < 230f * 230f);
		if (Gameplay) finds.Tick();
		if (!Gameplay || PhotonNetwork.isNonMasterClientInRoom || DistanceSquared(new Vector3(1783f, 255f, 1796.7f)) > 140f * 140f) return;
		// Landmark building is retried every 8 s until it returns non-null; exceptions are logged
		// and do not stop Update.
		if (Landmarks == null && now >= nextBuild) {
			nextBuild = now + 8f;
			try {
				Landmarks = TownLandmarks.Build();
				if (Landmarks != null) Log("MARCOS PRONTOS:mercado/praça/entrada/sede;colisões locais,sem trocar piso.");
			}
			catch (Exception error) { Logger.LogError(error); }
		}
		if (creating) return;
		// At most one resident starts per scan, and none while a Create is still running. A first
		// stop that is off the central floor retries in 3 s, and a blocked one in 5 s.
		for (int role = 0; role < templates.Length; role++) if (!ready[role] && templates[role] != null && now >= retry[role]) {
			ResidentPlan item = TownPlan.Residents[role]; if (!Surface(World(item.Stops[0, 0], item.Stops[0, 1]), out Vector3 floor, out Collider support)) { retry[role] = now + 3f; continue; }
			if (!ClearBody(floor, support, null)) { retry[role] = now + 5f; continue; }
			StartCoroutine(Create(role, floor, generation)); break;
		}
	}
	/// <summary>
	/// token is the generation at start; once Cleanup changes generation, the coroutine gives up
	/// without touching the slot.
	/// </summary>
	private IEnumerator Create(int slot, Vector3 floor, int token) {
		creating = true;
		try { bodies[slot] = templates[slot].Spawn(floor + Vector3.up * .12f); } catch (Exception error) { Logger.LogError(error); }
		Character body = bodies[slot]; float deadline = Time.unscaledTime + 25f;
		while (body != null && token == generation && (!body.Initialized || body.Animator == null || body.GetComponentInChildren<CharacterVisuals>(true) == null) && Time.unscaledTime < deadline) yield return new WaitForSeconds(.25f);
		yield return new WaitForSeconds(2f); if (token != generation) yield break;
		try {
			if (body == null || !body.Initialized || body.Animator == null || body.GetComponentInChildren<CharacterVisuals>(true) == null) throw new InvalidOperationException("Morador ainda incompleto");
			// The spawn floor is checked again after the wait, with the new body excluded from the
			// clearance test.
			if (!Surface(floor, out Vector3 surface, out Collider support) || !ClearBody(surface, support, body)) throw new InvalidOperationException("Apoio/lote ainda ocupado");
			// Yaw depends on slot: 1 and 3 face 90, 0 faces 180 and 2 faces 135.
			float angle = slot == 1 || slot == 3 ? 90f : slot == 0 ? 180f : 135f; body.Teleport(surface + Vector3.up * .12f, Quaternion.Euler(0, angle, 0)); body.Invincible = true;
			// The 0.08 m raise applies only when the visuals are on a child transform.
			CharacterVisuals visuals = body.GetComponentInChildren<CharacterVisuals>(true); if (visuals.transform != body.transform) visuals.transform.localPosition += Vector3.up * .08f;
			// The routine must exist before TownDialogue.Attach, which receives it.
			ResidentRoutine routine = body.gameObject.AddComponent<ResidentRoutine>(); routine.Setup(body, slot);
			if (!TownDialogue.Attach(body, routine)) throw new InvalidOperationException("TrainerTemplate/dialogo indisponível");
			ready[slot] = true; Log("NPC PRONTO " + TownPlan.Residents[slot].Name + ";uid=" + body.UID + ";piso=" + support.name + ";dialogo nativo/rotina curta.");
		} catch (Exception error) { Logger.LogWarning("[CidadeViva]Morador aguardando:" + error); if (body != null) SideLoader.CustomCharacters.DestroyCharacterRPC(body); bodies[slot] = null; retry[slot] = Time.unscaledTime + 10f; }
		creating = false;
	}
	/// <summary>
	/// Plan offsets are added to (1783, 1796.7) with y fixed at 255; callers get the real height
	/// from Surface or WorldGround.
	/// </summary>
	internal static Vector3 World(float x, float z) { return new Vector3(1783f + x, 255f, 1796.7f + z); }
	internal static bool Surface(Vector3 guess, out Vector3 floor, out Collider support) {
		floor = guess; support = null;
		// The collider is looked up by name once and cached; Unity's null check also treats a
		// destroyed cached object as null, so a new scene triggers a fresh lookup.
		if (centralFloor == null) { GameObject found = GameObject.Find("Piso_Principal_Colisor"); if (found == null) return false; centralFloor = found.GetComponent<Collider>(); }
		Collider ground = centralFloor;
		if (ground == null || !ground.enabled || !ground.gameObject.activeInHierarchy) return false;
		// Casts only against that collider, straight down from y 280 for 60 m. Hits below y 220,
		// or with a normal y under 0.8 (steeper than about 37°), are refused.
		if (!ground.Raycast(new Ray(new Vector3(guess.x, 280f, guess.z), Vector3.down), out RaycastHit hit, 60f) || hit.point.y < 220f || hit.normal.y < .8f) return false;
		floor = hit.point; support = ground;
		return true;
	}
	internal static bool ClearBody(Vector3 at, Collider floor, Character self) {
		// The capsule spheres of radius 0.42 cover roughly 0.33 m to 2.12 m above the point.
		Collider[] hits = Physics.OverlapCapsule(at + Vector3.up * .75f, at + Vector3.up * 1.7f, .42f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore);
		// The supporting floor and any collider inside self's own Character are ignored; when self
		// is null, every other hit blocks.
		foreach (Collider hit in hits) if (hit != null && hit != floor && (self == null || hit.GetComponentInParent<Character>() != self)) return false;
		return true;
	}
	/// <summary>
	/// Only alive local players above y 220 count; with none, the result is infinity, which every
	/// caller's threshold treats as far away.
	/// </summary>
	internal float DistanceSquared(Vector3 at) { float best = float.PositiveInfinity; foreach (Character item in players) if (item != null && item.IsLocalPlayer && item.Alive && item.transform.position.y > 220f) best = Mathf.Min(best, (item.transform.position - at).sqrMagnitude); return best; }
	/// <summary>
	/// Returns null for an out-of-range role or an unspawned slot.
	/// </summary>
	internal ResidentRoutine Resident(int role) { return role >= 0 && role < bodies.Length && bodies[role] != null ? bodies[role].GetComponent<ResidentRoutine>() : null; }
	internal void Log(string message) { Logger.LogMessage("[CidadeViva]" + message); }

	/// <summary>
	/// Bumping generation first invalidates any Create still waiting; the timers reset so the next
	/// Update rescans at once.
	/// </summary>
	private void Cleanup() { generation++; StopAllCoroutines(); creating = false;
		for (int i = 0; i < bodies.Length; i++) { if (bodies[i] != null) SideLoader.CustomCharacters.DestroyCharacterRPC(bodies[i]); bodies[i] = null; ready[i] = false; retry[i] = 0f; }
		if (Landmarks != null) UnityEngine.Object.Destroy(Landmarks.gameObject); Landmarks = null; players.Clear(); finds.Reset(); nextBuild = nextScan = 0f; }
	/// <summary>
	/// Instance is cleared only if it still points at this plugin.
	/// </summary>
	private void OnDestroy() { SideLoader.SL.OnPacksLoaded -= Prepare; UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded; Cleanup(); if (Instance == this) Instance = null; }
}
internal static class FindsPlan {
	/// <summary>
	/// Each lot pairs a key, which FindLot prefixes, with a display name, an item id and an x, z
	/// offset.
	/// </summary>
	internal static readonly FindLot[] Lots = new FindLot[] {
		new FindLot("brejo.robe", "Jade-Lich Robes", 3000040, -1529f, -94f),
		new FindLot("brejo.mask", "Jade-Lich Mask", 3000041, -1487f, -94f),
		new FindLot("brejo.boots", "Jade-Lich Boots", 3000043, -1510f, -77f),
		new FindLot("brejo.weapon", "wodd", 9000011, -1505f, -116f),
		new FindLot("arena.geluzia", "Geluzia", 9000006, -1800f, 100f),
		new FindLot("neve.boots", "Crimson Plate Boots", 3100092, -80f, 17f),
		new FindLot("vale.mask", "Gold-Lich Mask", 3000211, -400f, 55f)
	};
}
