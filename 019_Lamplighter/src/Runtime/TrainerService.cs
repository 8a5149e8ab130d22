/*
 * Keeps one invulnerable trainer NPC in the Emercar_Dungeon4 scene, standing beside the
 * UNPC_Researcher scene object and drawn as a lantern shrine. The owner calls Tick with the
 * current character list and time. Tick finds an existing trainer by name, or spawns one from a
 * SideLoader template on the master client only. After a short delay FinalizePosition grounds and
 * teleports it, freezes its body and swaps its renderers for primitive geometry. Later ticks hold
 * that pose. Leaving the scene destroys the shrine and resets all per-scene state, so the whole
 * sequence runs again on the next visit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace Lamplighter.Runtime
{
    /// <summary>
    /// The fields are read and written only through Tick and the methods it calls. The logged flags
    /// make each warning or info message appear once per stay in the scene.
    /// </summary>
    internal sealed class TrainerService
    {
        const string TemplateUid = "lamplighter-public-trainer";
        const string TrainerName = "Lamplighter's Beacon";
        const string TrainerScene = "Emercar_Dungeon4";
        const string BoyeObjectName = "UNPC_Researcher";
        const float BoyeSideOffset = 1.65f;

        readonly ManualLogSource _log;
        /// <summary>
        /// The trainer being managed. Null means a search is pending; it is cleared whenever the
        /// active scene is not TrainerScene.
        /// </summary>
        Character _trainer;
        Transform _boyeAnchor;
        /// <summary>
        /// Ground-snapped pose chosen by FinalizePosition; HoldPosition pulls the trainer back to
        /// it every tick.
        /// </summary>
        Vector3 _anchorPosition;
        Quaternion _anchorRotation;
        /// <summary>
        /// Time, on the same clock as Tick's now argument, after which FinalizePosition may run:
        /// 0.2 seconds after finding an existing trainer, 0.75 after spawning one.
        /// </summary>
        float _finalizeAt;
        /// <summary>
        /// Throttles FindOrSpawn to one attempt every 2 seconds while no trainer is held.
        /// </summary>
        float _nextSearchAt;
        /// <summary>
        /// False until FinalizePosition succeeds; it picks between finalizing and holding in Tick.
        /// </summary>
        bool _anchored;
        bool _sceneLogged;
        bool _anchorLogged;
        bool _missingAnchorLogged;
        bool _missingTemplateLogged;
        bool _animatorPrepared;
        bool _appearanceApplied;
        GameObject _appearanceShell;
        /// <summary>
        /// Renderers disabled when the shrine was built. KeepDefaultAppearanceHidden disables them
        /// again even if they are no longer found under the trainer.
        /// </summary>
        readonly List<Renderer> _hiddenDefaultRenderers = new List<Renderer>();

        internal TrainerService(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Matching by name as well as by reference also covers a trainer character that was never
        /// assigned to _trainer.
        /// </summary>
        internal bool IsTrainer(Character character)
        {
            return character != null &&
                   (character == _trainer ||
                    string.Equals(character.Name, TrainerName, StringComparison.OrdinalIgnoreCase));
        }

        internal void Tick(IList<Character> characters, float now)
        {
            // A null scene name becomes empty and so compares unequal to TrainerScene.
            string scene = SceneManagerHelper.ActiveSceneName ?? string.Empty;
            if (!string.Equals(scene, TrainerScene, StringComparison.OrdinalIgnoreCase))
            {
                // The shrine is a child of the trainer, so it is destroyed explicitly here. The
                // references are then dropped so the next visit builds everything again.
                if (_appearanceShell != null)
                {
                    UnityEngine.Object.Destroy(_appearanceShell);
                }
                _trainer = null;
                _boyeAnchor = null;
                _anchored = false;
                _sceneLogged = false;
                _anchorLogged = false;
                _missingAnchorLogged = false;
                _missingTemplateLogged = false;
                _animatorPrepared = false;
                _appearanceApplied = false;
                _hiddenDefaultRenderers.Clear();
                _appearanceShell = null;
                return;
            }

            if (!_sceneLogged)
            {
                _sceneLogged = true;
                _log.LogInfo("Lamplighter trainer entered Face of the Ancients; locating Researcher Boye.");
            }

            if (_trainer == null && now >= _nextSearchAt)
            {
                // The next attempt is scheduled before searching, so a failed search waits 2
                // seconds. Anchor, animator and appearance state are cleared so a new trainer
                // starts from scratch.
                _nextSearchAt = now + 2f;
                _anchored = false;
                _animatorPrepared = false;
                _appearanceApplied = false;
                _hiddenDefaultRenderers.Clear();
                _appearanceShell = null;
                FindOrSpawn(characters, now);
            }

            if (_trainer == null)
            {
                return;
            }

            // Protection flags are reapplied every tick.
            Protect(_trainer);
            // Finalizing waits for the delay set in FindOrSpawn; once anchored, every later tick
            // holds position instead.
            if (!_anchored && now >= _finalizeAt)
            {
                FinalizePosition();
            }
            else if (_anchored)
            {
                HoldPosition();
            }
        }

        void FindOrSpawn(IList<Character> characters, float now)
        {
            // The anchor is looked up even when a trainer already exists, because the return on a
            // missing anchor leaves _trainer set. On later ticks Tick then skips the search and
            // finalizes against a fresh anchor lookup.
            _trainer = FindExistingTrainer(characters);
            _boyeAnchor = FindResearcherBoyeAnchor(characters);
            if (_boyeAnchor == null)
            {
                if (!_missingAnchorLogged)
                {
                    _missingAnchorLogged = true;
                    _log.LogWarning("Lamplighter trainer could not find the loaded UNPC_Researcher scene object yet; retrying.");
                }
                return;
            }
            if (_missingAnchorLogged)
            {
                _missingAnchorLogged = false;
            }
            if (!_anchorLogged)
            {
                _anchorLogged = true;
                _log.LogInfo("Lamplighter trainer located Boye anchor: " + _boyeAnchor.name + ".");
            }

            if (_trainer != null)
            {
                _finalizeAt = now + 0.2f;
                return;
            }
            // Only the master client spawns; other clients wait for the spawned trainer to appear
            // and find it by name on a later search.
            if (!PhotonNetwork.isMasterClient)
            {
                return;
            }

            SideLoader.SL_Character template;
            if (!SideLoader.CustomCharacters.Templates.TryGetValue(TemplateUid, out template) || template == null)
            {
                if (!_missingTemplateLogged)
                {
                    _missingTemplateLogged = true;
                    _log.LogWarning("Lamplighter trainer template is not registered yet; retrying.");
                }
                return;
            }
            _missingTemplateLogged = false;

            Vector3 spawnPosition;
            Vector3 spawnRotation;
            ResolveBoyeAnchor(_boyeAnchor, out spawnPosition, out spawnRotation);
            // The trainer gets a fresh UID each spawn. A null result leaves _trainer null, so the
            // 2-second retry spawns again.
            _trainer = template.Spawn(spawnPosition, spawnRotation, UID.Generate().ToString(), string.Empty);
            if (_trainer != null)
            {
                Protect(_trainer);
                _finalizeAt = now + 0.75f;
                _log.LogInfo("Lamplighter trainer spawned beside Researcher Boye.");
            }
            else
            {
                _log.LogError("Lamplighter trainer template returned no character while spawning.");
            }
        }

        void FinalizePosition()
        {
            if (_trainer == null)
            {
                return;
            }
            if (_boyeAnchor == null)
            {
                // Null skips the characters list, so only scene-object and loaded-character
                // searches are used.
                _boyeAnchor = FindResearcherBoyeAnchor(null);
                if (_boyeAnchor == null)
                {
                    return;
                }
            }
            Vector3 position;
            Vector3 rotation;
            ResolveBoyeAnchor(_boyeAnchor, out position, out rotation);
            Vector3 grounded = position;
            RaycastHit hit;
            // The ray starts 3 units above the anchor and reaches 12 units down, so ground between
            // 3 above and 9 below the anchor is found. With anchor y = 10 and ground hit at y =
            // 8.2, the trainer stands at 8.23. With no hit, the raw anchor position is used.
            if (Physics.Raycast(position + Vector3.up * 3f, Vector3.down, out hit, 12f, Global.LargeEnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                grounded = hit.point + Vector3.up * 0.03f;
            }
            _anchorPosition = grounded;
            _anchorRotation = Quaternion.Euler(rotation);
            _trainer.Teleport(_anchorPosition, rotation);
            // Physics is frozen after the teleport, so the kinematic body stays where it was
            // placed.
            FreezePhysics(_trainer);
            // The shrine is built after the teleport and freeze. _appearanceApplied limits it to
            // once per trainer instance.
            CreateLanternShrine(_trainer);
            SetFallingAnimatorFlags(_trainer, false);
            _anchored = true;
            _log.LogInfo("Lamplighter trainer finalized at " + _anchorPosition + ".");
        }

        /// <summary>
        /// The caller's list is searched first. Resources.FindObjectsOfTypeAll also returns
        /// inactive objects and assets, so scene.IsValid() keeps only characters that live in a
        /// scene.
        /// </summary>
        static Character FindExistingTrainer(IList<Character> characters)
        {
            if (characters != null)
            {
                for (int i = 0; i < characters.Count; i++)
                {
                    Character character = characters[i];
                    if (character != null && string.Equals(character.Name, TrainerName, StringComparison.OrdinalIgnoreCase))
                    {
                        return character;
                    }
                }
            }
            Character[] all = Resources.FindObjectsOfTypeAll<Character>();
            for (int i = 0; i < all.Length; i++)
            {
                Character character = all[i];
                if (character != null && character.gameObject.scene.IsValid() &&
                    string.Equals(character.Name, TrainerName, StringComparison.OrdinalIgnoreCase))
                {
                    return character;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries, in order: an exact active object name, any loaded scene Transform whose name
        /// contains BoyeObjectName, then characters from the list, then every scene character,
        /// using IsResearcherBoye for the last two.
        /// </summary>
        static Transform FindResearcherBoyeAnchor(IList<Character> characters)
        {
            GameObject direct = GameObject.Find(BoyeObjectName);
            if (IsLoadedSceneObject(direct))
            {
                return direct.transform;
            }
            Transform[] transforms = Resources.FindObjectsOfTypeAll<Transform>();
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform transform = transforms[i];
                if (transform != null && IsLoadedSceneObject(transform.gameObject) &&
                    transform.name.IndexOf(BoyeObjectName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return transform;
                }
            }
            if (characters != null)
            {
                for (int i = 0; i < characters.Count; i++)
                {
                    Character character = characters[i];
                    if (IsResearcherBoye(character))
                    {
                        return character.transform;
                    }
                }
            }
            Character[] all = Resources.FindObjectsOfTypeAll<Character>();
            for (int i = 0; i < all.Length; i++)
            {
                Character character = all[i];
                if (IsResearcherBoye(character))
                {
                    return character.transform;
                }
            }
            return null;
        }

        static bool IsLoadedSceneObject(GameObject candidate)
        {
            return candidate != null && candidate.scene.IsValid() && candidate.scene.isLoaded;
        }

        /// <summary>
        /// A character matches if its GameObject name contains BoyeObjectName or its display name
        /// equals either of the two strings, ignoring case.
        /// </summary>
        static bool IsResearcherBoye(Character candidate)
        {
            if (candidate == null)
            {
                return false;
            }
            GameObject gameObject = candidate.gameObject;
            if (gameObject == null || !gameObject.scene.IsValid())
            {
                return false;
            }
            string objectName = gameObject.name ?? string.Empty;
            string name = candidate.Name ?? string.Empty;
            return objectName.IndexOf(BoyeObjectName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   string.Equals(name, "Researcher Boye", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Researcher", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The trainer stands BoyeSideOffset units along the anchor's right axis with the same
        /// rotation. An anchor at (10, 0, 5) whose right axis is +X gives (11.65, 0, 5).
        /// </summary>
        static void ResolveBoyeAnchor(Transform boye, out Vector3 position, out Vector3 rotation)
        {
            position = boye.position + boye.right * BoyeSideOffset;
            rotation = boye.eulerAngles;
        }

        void HoldPosition()
        {
            FreezePhysics(_trainer);
            KeepDefaultAppearanceHidden();
            SetFallingAnimatorFlags(_trainer, false);
            // A squared distance of 0.0001 means 0.01 units. The transform is rewritten only past
            // that distance or past 0.1 degrees of turn, so small jitter is left alone.
            if ((_trainer.transform.position - _anchorPosition).sqrMagnitude > 0.0001f ||
                Quaternion.Angle(_trainer.transform.rotation, _anchorRotation) > 0.1f)
            {
                _trainer.transform.SetPositionAndRotation(_anchorPosition, _anchorRotation);
            }
        }

        static void Protect(Character trainer)
        {
            trainer.Invincible = true;
            trainer.QuestInvicibility = true;
            trainer.QuestNonTargetable = true;
            trainer.QuestStatusImmunity = true;
        }

        static void FreezePhysics(Character trainer)
        {
            // Turning off gravity, making the body kinematic and zeroing its velocity stops
            // physics from moving the trainer. A character without a Rigidbody is left as is.
            Rigidbody body = trainer.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.useGravity = false;
                body.isKinematic = true;
                body.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// _animatorPrepared becomes true only when the animator reports initialized after Rebind
        /// and a zero-length Update. A missing controller or failed initialization leaves it false
        /// so a later call tries again.
        /// </summary>
        void PrepareAnimator(Character trainer)
        {
            if (_animatorPrepared || trainer == null)
            {
                return;
            }
            Animator animator = trainer.Animator;
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                _log.LogWarning("Lamplighter trainer has no ready runtime animator; leaving the game controller active for a later initialization pass.");
                return;
            }
            animator.enabled = true;
            animator.Rebind();
            animator.Update(0f);
            _animatorPrepared = animator.isInitialized;
            _log.LogInfo("Lamplighter trainer animator initialized: " + _animatorPrepared + ".");
        }

        void CreateLanternShrine(Character trainer)
        {
            if (_appearanceApplied || trainer == null)
            {
                return;
            }

            // Passing true includes inactive children, so renderers that would become visible
            // later are disabled and recorded too.
            Renderer[] oldRenderers = trainer.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < oldRenderers.Length; i++)
            {
                Renderer renderer = oldRenderers[i];
                if (renderer != null)
                {
                    renderer.enabled = false;
                    _hiddenDefaultRenderers.Add(renderer);
                }
            }

            // The shell is parented at local origin with identity rotation, so it moves and turns
            // with the trainer. Its parts sit between about 0.12 and 2.49 units above the feet.
            GameObject shell = new GameObject("Lamplighter Trainer Lantern Shrine");
            shell.transform.SetParent(trainer.transform, false);
            shell.transform.localPosition = Vector3.zero;
            shell.transform.localRotation = Quaternion.identity;
            Texture2D texture = LoadShrineTexture();
            // Bronze and dark metal share the optional texture. The flame material gets no texture
            // and a strong emission colour, so it glows through CreateMaterial's emission branch.
            Material bronze = CreateMaterial("Lamplighter Shrine Bronze", new Color(0.62f, 0.38f, 0.22f, 1f), Color.black, 0.72f, 0.42f, texture);
            Material darkMetal = CreateMaterial("Lamplighter Shrine Dark Metal", new Color(0.24f, 0.2f, 0.17f, 1f), Color.black, 0.84f, 0.28f, texture);
            Material flame = CreateMaterial("Lamplighter Shrine Amber Glow", new Color(1f, 0.24f, 0.015f, 1f), new Color(6.5f, 1.6f, 0.1f, 1f), 0.05f, 0.2f, null);

            CreatePart(shell.transform, "Stone Pedestal", PrimitiveType.Cylinder, new Vector3(0f, 0.12f, 0f), Quaternion.identity, new Vector3(0.64f, 0.12f, 0.64f), darkMetal);
            CreatePart(shell.transform, "Lower Bronze Foot", PrimitiveType.Cylinder, new Vector3(0f, 0.31f, 0f), Quaternion.identity, new Vector3(0.53f, 0.1f, 0.53f), bronze);
            CreatePart(shell.transform, "Lower Cage Ring", PrimitiveType.Cylinder, new Vector3(0f, 0.48f, 0f), Quaternion.identity, new Vector3(0.47f, 0.09f, 0.47f), darkMetal);
            CreatePart(shell.transform, "Amber Flame Core", PrimitiveType.Sphere, new Vector3(0f, 1.07f, 0f), Quaternion.identity, new Vector3(0.32f, 0.78f, 0.32f), flame);
            CreatePart(shell.transform, "Inner Flame", PrimitiveType.Sphere, new Vector3(0f, 1.13f, 0f), Quaternion.identity, new Vector3(0.16f, 0.54f, 0.16f), flame);
            CreatePart(shell.transform, "Upper Cage Ring", PrimitiveType.Cylinder, new Vector3(0f, 1.67f, 0f), Quaternion.identity, new Vector3(0.47f, 0.09f, 0.47f), darkMetal);
            CreatePart(shell.transform, "Lantern Crown", PrimitiveType.Cylinder, new Vector3(0f, 1.82f, 0f), Quaternion.identity, new Vector3(0.55f, 0.08f, 0.55f), bronze);
            CreatePart(shell.transform, "Lantern Cap", PrimitiveType.Sphere, new Vector3(0f, 1.91f, 0f), Quaternion.identity, new Vector3(0.43f, 0.16f, 0.43f), darkMetal);
            CreatePart(shell.transform, "Cage Post NE", PrimitiveType.Cube, new Vector3(0.4f, 1.08f, 0.4f), Quaternion.identity, new Vector3(0.07f, 1.22f, 0.07f), bronze);
            CreatePart(shell.transform, "Cage Post NW", PrimitiveType.Cube, new Vector3(-0.4f, 1.08f, 0.4f), Quaternion.identity, new Vector3(0.07f, 1.22f, 0.07f), bronze);
            CreatePart(shell.transform, "Cage Post SE", PrimitiveType.Cube, new Vector3(0.4f, 1.08f, -0.4f), Quaternion.identity, new Vector3(0.07f, 1.22f, 0.07f), bronze);
            CreatePart(shell.transform, "Cage Post SW", PrimitiveType.Cube, new Vector3(-0.4f, 1.08f, -0.4f), Quaternion.identity, new Vector3(0.07f, 1.22f, 0.07f), bronze);
            CreatePart(shell.transform, "Handle Left", PrimitiveType.Cube, new Vector3(-0.28f, 2.2f, 0f), Quaternion.Euler(0f, 0f, -18f), new Vector3(0.07f, 0.66f, 0.07f), darkMetal);
            CreatePart(shell.transform, "Handle Right", PrimitiveType.Cube, new Vector3(0.28f, 2.2f, 0f), Quaternion.Euler(0f, 0f, 18f), new Vector3(0.07f, 0.66f, 0.07f), darkMetal);
            CreatePart(shell.transform, "Handle Crown", PrimitiveType.Cube, new Vector3(0f, 2.49f, 0f), Quaternion.identity, new Vector3(0.48f, 0.07f, 0.07f), darkMetal);

            GameObject lightObject = new GameObject("Lamplighter Shrine Warm Light");
            lightObject.transform.SetParent(shell.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            Light shrineLight = lightObject.AddComponent<Light>();
            shrineLight.type = LightType.Point;
            shrineLight.color = new Color(1f, 0.48f, 0.11f, 1f);
            shrineLight.range = 9f;
            shrineLight.intensity = 2.35f;
            shrineLight.shadows = LightShadows.None;

            // The shell is recorded before the flag is set; KeepDefaultAppearanceHidden uses it to
            // tell shrine renderers from the trainer's own.
            _appearanceShell = shell;
            _appearanceApplied = true;
            _log.LogInfo("Lamplighter trainer host hidden and replaced with an independently constructed lantern shrine.");
        }

        static GameObject CreatePart(Transform parent, string name, PrimitiveType primitive, Vector3 localPosition, Quaternion localRotation, Vector3 localScale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(primitive);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localRotation = localRotation;
            part.transform.localScale = localScale;
            // CreatePrimitive adds a collider; disabling it keeps the decorative parts from
            // blocking movement or catching raycasts.
            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }
            Renderer renderer = part.GetComponent<Renderer>();
            // If CreateMaterial returned null, the primitive keeps its default material.
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }
            return part;
        }

        static Texture2D LoadShrineTexture()
        {
            // The texture is looked up in an Assets/VFX folder beside the plugin assembly. A
            // missing file yields null, and the materials stay untextured.
            string path = Path.Combine(Path.GetDirectoryName(typeof(TrainerService).Assembly.Location), "Assets", "VFX", "trainer-shrine-bronze-v1.png");
            Texture2D texture = File.Exists(path) ? SideLoader.CustomTextures.LoadTexture(path, false, false) : null;
            if (texture != null)
            {
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.filterMode = FilterMode.Bilinear;
            }
            return texture;
        }

        static Material CreateMaterial(string name, Color color, Color emission, float metallic, float smoothness, Texture2D texture)
        {
            // Falls back to Diffuse when Standard is unavailable and returns null if neither
            // exists. The property checks below let either shader work without errors.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Diffuse");
            if (shader == null)
            {
                return null;
            }
            Material material = new Material(shader);
            material.name = name;
            material.color = color;
            if (texture != null)
            {
                material.mainTexture = texture;
                // A scale of 2 tiles the texture twice across each surface; this relies on the
                // Repeat wrap mode set in LoadShrineTexture.
                material.mainTextureScale = new Vector2(2f, 2f);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", metallic);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", smoothness);
            }
            // Emission is enabled only when some channel is above zero, so black emission leaves
            // the keyword off.
            if (emission.maxColorComponent > 0f && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", emission);
            }
            return material;
        }

        /// <summary>
        /// Runs every tick once the shrine exists, disabling any trainer renderer outside the shell
        /// again after other code has re-enabled it.
        /// </summary>
        void KeepDefaultAppearanceHidden()
        {
            if (!_appearanceApplied)
            {
                return;
            }
            Renderer[] renderers = _trainer.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer != null && (_appearanceShell == null || !renderer.transform.IsChildOf(_appearanceShell.transform)))
                {
                    renderer.enabled = false;
                }
            }
            for (int i = 0; i < _hiddenDefaultRenderers.Count; i++)
            {
                Renderer renderer = _hiddenDefaultRenderers[i];
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Only Bool parameters named Falling or Sliding are set. An animator that is missing or
        /// not yet initialized is skipped, and FinalizePosition and HoldPosition call this again
        /// each time.
        /// </summary>
        static void SetFallingAnimatorFlags(Character trainer, bool value)
        {
            Animator animator = trainer.Animator;
            if (animator == null || !animator.isInitialized)
            {
                return;
            }
            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                AnimatorControllerParameter parameter = parameters[i];
                if (parameter.type == AnimatorControllerParameterType.Bool &&
                    (parameter.name == "Falling" || parameter.name == "Sliding"))
                {
                    animator.SetBool(parameter.nameHash, value);
                }
            }
        }
    }
}
