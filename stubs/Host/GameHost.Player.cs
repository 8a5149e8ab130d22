// The game's local player as its prefab holds it: a humanoid rig with an Animator (a valid human Avatar and the player's animator
// controller, whose casts play their clips), its model (body, default head and hair), a CharacterController, its player slot, input
// control and camera, a hitbox, and the character's inventory, skill knowledge and stats.
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class GameHost
    {
        // The player controller's native clips: name, length in seconds, looping. The first is the default state.
        private static readonly (string name, float length, bool loop)[] PlayerClips =
        {
            ("Idle", 2f, true), ("Walk", 1f, true), ("Run", 0.8f, true), ("Sprint", 0.7f, true), ("Dash", 0.6f, false), ("Dodge", 0.7f, false),
            ("AgonyStart", 0.8f, false), ("AgonyLoop", 1f, true), ("AgonyEnd", 0.8f, false),
            ("Attack_RApp1H_Slot1_1", 1.1f, false), ("Attack_RApp1H_Forward_1", 1.1f, false), ("Attack_RApp1H_Backward_1", 1.1f, false),
            ("Doublejump_Torwards", 0.9f, false), ("Doublejump_Falling", 0.6f, true), ("Doublejump_Down", 0.5f, false),
            ("HeavyAttackUnsheathed2", 1.3f, false), ("HeavyAttackInAir", 0.9f, false), ("HeavyAttackInAirFall", 0.6f, false),
            ("SpellCast", 1.2f, false), ("SpellCastArea", 1.2f, false), ("SpellCastRain", 1.4f, false), ("SpellCastSelf", 1.1f, false),
            ("SpellCastSingle", 1.1f, false), ("SpellCastSummon", 1.4f, false), ("GolemCharge", 0.9f, false), ("Sunder", 1.2f, false),
        };

        // The state each cast type plays: the controller's transitions on its SpellType parameter.
        private static readonly (Character.SpellCastType type, string state)[] CastStates =
        {
            (Character.SpellCastType.SwordAttack, "HeavyAttackUnsheathed2"), (Character.SpellCastType.OneSwordAttack, "Doublejump_Torwards"),
            (Character.SpellCastType.Animation_Standing, "Attack_RApp1H_Slot1_1"), (Character.SpellCastType.ItemUse, "Dash"),
            (Character.SpellCastType.Special_Domination, "SpellCastArea"), (Character.SpellCastType.Dodge, "Dodge"),
            (Character.SpellCastType.Agony, "AgonyStart"), (Character.SpellCastType.Unused51, "SpellCast"),
            (Character.SpellCastType.GolemCharge, "GolemCharge"), (Character.SpellCastType.Sunder, "Sunder"),
        };

        // The humanoid rig in its rest pose: bone, parent bone, position relative to the feet (facing +z, right is +x).
        private static readonly (string bone, string parent, float x, float y, float z)[] Bones =
        {
            ("Hips", null, 0f, 1f, 0f), ("Spine", "Hips", 0f, 1.12f, 0f), ("Chest", "Spine", 0f, 1.3f, 0f), ("UpperChest", "Chest", 0f, 1.4f, 0f),
            ("Neck", "UpperChest", 0f, 1.55f, 0f), ("Head", "Neck", 0f, 1.68f, 0f),
            ("LeftShoulder", "UpperChest", -0.08f, 1.48f, 0f), ("LeftUpperArm", "LeftShoulder", -0.2f, 1.45f, 0f),
            ("LeftLowerArm", "LeftUpperArm", -0.45f, 1.45f, 0f), ("LeftHand", "LeftLowerArm", -0.7f, 1.45f, 0f),
            ("LeftIndexProximal", "LeftHand", -0.8f, 1.45f, 0.03f), ("LeftMiddleProximal", "LeftHand", -0.81f, 1.45f, 0f),
            ("RightShoulder", "UpperChest", 0.08f, 1.48f, 0f), ("RightUpperArm", "RightShoulder", 0.2f, 1.45f, 0f),
            ("RightLowerArm", "RightUpperArm", 0.45f, 1.45f, 0f), ("RightHand", "RightLowerArm", 0.7f, 1.45f, 0f),
            ("RightIndexProximal", "RightHand", 0.8f, 1.45f, 0.03f), ("RightMiddleProximal", "RightHand", 0.81f, 1.45f, 0f),
            ("LeftUpperLeg", "Hips", -0.1f, 0.95f, 0f), ("LeftLowerLeg", "LeftUpperLeg", -0.1f, 0.5f, 0f), ("LeftFoot", "LeftLowerLeg", -0.1f, 0.08f, 0f),
            ("LeftToes", "LeftFoot", -0.1f, 0.02f, 0.12f),
            ("RightUpperLeg", "Hips", 0.1f, 0.95f, 0f), ("RightLowerLeg", "RightUpperLeg", 0.1f, 0.5f, 0f), ("RightFoot", "RightLowerLeg", 0.1f, 0.08f, 0f),
            ("RightToes", "RightFoot", 0.1f, 0.02f, 0.12f),
        };

        // Builds the local player; it wakes (stats, inventory, skill knowledge, targeting) once it is whole.
        private static Character CreatePlayer()
        {
            var go = new GameObject("Player");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("Characters");

            // The rig hangs under the visual container, apart from the body's capsule.
            var visuals = new GameObject("VisualHolder").transform;
            visuals.SetParent(go.transform, false);
            var bones = new System.Collections.Generic.Dictionary<string, Transform>();
            foreach (var b in Bones)
            {
                var bone = new GameObject(b.bone).transform;
                bone.SetParent(b.parent == null ? visuals : bones[b.parent], false);
                bone.position = new Vector3(b.x, b.y, b.z);
                bones[b.bone] = bone;
            }

            // The model: the body with its skin material, the default head (face and eyes) and the default hair.
            CharacterVisuals model = visuals.gameObject.AddComponent<CharacterVisuals>();
            model.RootBone = bones["Hips"]; model.HeadTrans = bones["Head"]; model.TorsoTrans = bones["Chest"];
            Material skin = Piece(visuals, "Body", "Player_Body_skin").sharedMaterials[0];
            ArmorVisuals head = Piece(visuals, "DefaultHead", "Player_Face", "Player_Eyes").GetComponent<ArmorVisuals>();
            ArmorVisuals hair = Piece(visuals, "DefaultHair", "Player_Hair").GetComponent<ArmorVisuals>();
            // Each piece is skinned to the rig.
            foreach (SkinnedMeshRenderer piece in visuals.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                piece.rootBone = bones["Hips"];
                piece.bones = bones.Values.ToArray();
            }
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            typeof(CharacterVisuals).GetField("m_skinMat", flags).SetValue(model, skin);
            typeof(CharacterVisuals).GetField("m_defaultHeadVisuals", flags).SetValue(model, head);
            typeof(CharacterVisuals).GetField("m_defaultHairVisuals", flags).SetValue(model, hair);

            var controller = new RuntimeAnimatorController { name = "PlayerAnimator" };
            foreach (var c in PlayerClips) controller.AddState(c.name, new AnimationClip(c.name, c.length, true, c.loop), 0, c.loop);
            foreach (var t in CastStates) controller.AddTransition("SpellType", (int)t.type, t.state);
            var animator = go.AddComponent<Animator>();
            animator.avatar = new Avatar("PlayerAvatar", true, true);
            animator.runtimeAnimatorController = controller;

            go.AddComponent<CharacterController>();

            // The player's slot, its input control (moves, attacks, interacts) and its camera rig: the scene's main camera, behind the head.
            go.AddComponent<PlayerSystem>();
            go.AddComponent<LocalCharacterControl>();
            var rig = new GameObject("PlayerCamera") { tag = "MainCamera" };
            rig.transform.SetParent(go.transform, false);
            rig.transform.localPosition = new Vector3(0f, 1.8f, -3f);
            go.AddComponent<CharacterCamera>().CameraScript = rig.AddComponent<Camera>();

            var part = new GameObject("Hitbox");
            part.layer = LayerMask.NameToLayer("Hitbox");
            part.transform.SetParent(go.transform, false);
            var shape = part.AddComponent<CapsuleCollider>();
            shape.radius = 0.45f; shape.height = 1.8f; shape.center = Vector3.up * 0.9f;
            var hitbox = part.AddComponent<Hitbox>();

            Character player = go.AddComponent<Character>();
            player.Name = "Player";
            player.UID = "codex.local.player"; // the saved character's own id, the same at every start
            player.IsLocalPlayer = true;
            player.Faction = Character.Factions.Player;
            player.Animator = animator;
            player.VisualHolderTrans = visuals;
            go.GetComponent<PlayerSystem>().ControlledCharacter = player;
            hitbox.OwnerChar = player;
            go.SetActive(true);
            // A player who has mana: a full pool of 100.
            player.Stats.BaseMaxMana = 100f;
            player.Stats.SetMana(100f);
            return player;
        }

        // A skinned piece of the model with one material a slot; the head and hair pieces are worn visuals.
        private static SkinnedMeshRenderer Piece(Transform model, string name, params string[] materials)
        {
            var go = new GameObject(name);
            go.transform.SetParent(model, false);
            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterials = materials.Select(m => new Material(Shader.Find("Standard")) { name = m }).ToArray();
            // Its mesh: one quad a material slot.
            var mesh = new Mesh { name = name, vertices = new[] { new Vector3(-0.3f, 0f, 0f), new Vector3(0.3f, 0f, 0f), new Vector3(-0.3f, 1.8f, 0f), new Vector3(0.3f, 1.8f, 0f) } };
            mesh.subMeshCount = materials.Length;
            for (int i = 0; i < materials.Length; i++) mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, i);
            renderer.sharedMesh = mesh;
            if (name != "Body") go.AddComponent<ArmorVisuals>().Renderer = renderer;
            return renderer;
        }
    }
}
