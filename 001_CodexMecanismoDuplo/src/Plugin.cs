/*
 * Registers seven dual-element weapon mechanisms and spawns a vendor that sells them in one region
 * scene. Build runs once after SideLoader packs load. It checks the native presets and free ids,
 * loads icon art, then applies for each spec a combined FX, an imbue preset and an item, and
 * finally a temporary character template. Scene events call Queue and Cleanup. A generation
 * counter makes each Spawn coroutine abandon itself once a newer spawn or a cleanup supersedes it.
 * MechanismSpec describes one variant, and Rules holds the shared ids and constants.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexMecanismoDuplo
{
    [BepInPlugin("codex.outward.mecanismo.duplo", "Codex - Mecanismos das Engrenagens", "0.2.0")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The applied templates, textures and sprites are held for the plugin's lifetime. _icons
        /// is filled in Rules.Catalog order, so _icons[i] belongs to Catalog[i].
        /// </summary>
        private readonly List<SL_ImbueEffect> _imbues = new List<SL_ImbueEffect>();
        private readonly List<SL_Item> _items = new List<SL_Item>();
        private readonly List<Texture2D> _textures = new List<Texture2D>();
        private readonly List<Sprite> _icons = new List<Sprite>();
        /// <summary>
        /// Inactive, persistent parent that keeps the combined FX clones dormant across scene
        /// loads.
        /// </summary>
        private GameObject _fxHolder;
        private SL_Character _vendor;
        private Character _body;
        /// <summary>
        /// _built gates spawning, while _attempted makes Build run at most once even if it is
        /// called both here and by the event. A failed build is logged and not retried.
        /// </summary>
        private bool _built;
        private bool _attempted;
        /// <summary>
        /// Bumped by every Queue and Cleanup. A Spawn coroutine holding an older value stops at its
        /// next check.
        /// </summary>
        private int _generation;

        /// <summary>
        /// If packs are already loaded when the plugin wakes, Build runs now. Otherwise it waits
        /// for the event.
        /// </summary>
        private void Awake()
        {
            SL.OnPacksLoaded += Build;
            SceneManager.sceneLoaded += Loaded;
            SceneManager.sceneUnloaded += Unloaded;
            if (SL.PacksLoaded) Build();
        }

        private void Build()
        {
            if (_attempted) return;
            _attempted = true;
            try
            {
                ResourcesPrefabManager db = ResourcesPrefabManager.Instance;
                // Every Element must resolve to a native ImbueEffectPreset that has an ImbueFX.
                // Those FX are the sources later combined per spec.
                Dictionary<Element, ImbueEffectPreset> natives = new Dictionary<Element, ImbueEffectPreset>();
                foreach (Element element in Enum.GetValues(typeof(Element)))
                {
                    ImbueEffectPreset preset = db.GetEffectPreset(Rules.NativePreset(element)) as ImbueEffectPreset;
                    if (preset == null || preset.ImbueFX == null)
                        throw new InvalidOperationException("Infusao nativa indisponivel: " + element);
                    natives.Add(element, preset);
                }
                foreach (MechanismSpec spec in Rules.Catalog)
                {
                    // Both the item id and the derived preset id must still be free before
                    // anything is registered.
                    if (db.GetItemPrefab(spec.ItemId) != null || db.GetEffectPreset(spec.PresetId) != null)
                        throw new InvalidOperationException("ID ja ocupado: " + spec.ItemId);
                    // Each icon is a 512x512 PNG named after the spec key, in a UI folder next to
                    // the plugin assembly.
                    string path = Path.Combine(Path.GetDirectoryName(Info.Location), "UI", spec.Key + ".png");
                    if (!File.Exists(path)) throw new FileNotFoundException("Arte ausente", path);
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!texture.LoadImage(File.ReadAllBytes(path)) || texture.width != 512 || texture.height != 512)
                        throw new InvalidOperationException("Icone invalido: " + spec.Key);
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    _textures.Add(texture);
                    Sprite icon = Sprite.Create(texture, new Rect(0, 0, 512, 512), new Vector2(0.5f, 0.5f), 100f);
                    icon.name = spec.Key;
                    _icons.Add(icon);
                    // Uploads the pixels and releases the CPU-side copy, which makes the texture
                    // non-readable afterwards.
                    texture.Apply(false, true);
                }
                Item native = db.GetItemPrefab(Rules.FireVarnish);
                if (native == null || db.GetItemPrefab(Rules.Coil) == null)
                    throw new InvalidOperationException("Base nativa ausente");
                // FX clones parented here stay inactive. They serve as templates that the imbue
                // instantiates for weapons.
                _fxHolder = new GameObject("Codex_Mecanismos_Templates");
                _fxHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_fxHolder);
                // Order matters: the imbue preset must be registered before the item template,
                // whose imbue points at spec.PresetId.
                for (int i = 0; i < Rules.Catalog.Length; i++)
                {
                    MechanismSpec spec = Rules.Catalog[i];
                    Sprite icon = _icons[i];
                    Transform fx = MechanismFactory.CombineNativeFx(
                        natives[spec.First].ImbueFX, natives[spec.Second].ImbueFX, _fxHolder.transform);
                    fx.name = "Codex_" + spec.Key + "_FX";
                    SL_ImbueEffect imbue = MechanismFactory.ImbueTemplate(spec);
                    // Runs whenever SideLoader applies this template. It attaches the combined FX
                    // and icon, and UseEffectsOnce false lets the damage apply on every hit.
                    imbue.OnTemplateApplied += value =>
                    {
                        value.ImbueFX = fx;
                        value.ImbueStatusIcon = icon;
                        value.UseEffectsOnce = false;
                    };
                    imbue.ApplyTemplate();
                    _imbues.Add(imbue);
                    // Registration is checked right after applying, so a silent failure stops the
                    // build here.
                    if (!(db.GetEffectPreset(spec.PresetId) is ImbueEffectPreset))
                        throw new InvalidOperationException("Infusao nao registrada: " + spec.Key);
                    SL_Item item = MechanismFactory.ItemTemplate(native, icon, spec);
                    item.ApplyTemplate();
                    _items.Add(item);
                    if (item.CurrentPrefab == null)
                        throw new InvalidOperationException("Mecanismo nao registrado: " + spec.Key);
                    Log("ITEM_READY " + spec.Key + ";id=" + spec.ItemId + ";" + spec.DamageText + ";60s");
                }
                // SceneToSpawn is empty and the save type is temporary. The character is never
                // placed automatically, only by Spawn, and is not kept in saves.
                _vendor = new SL_Character
                {
                    UID = "codex.character.mechanisms.breno",
                    Name = "Breno, Artifice das Engrenagens",
                    SceneToSpawn = "",
                    SaveType = CharSaveType.Temporary,
                    StartingPose = Character.SpellCastType.NONE,
                    Scale = Vector3.one,
                    StartSheathed = true,
                    Faction = Character.Factions.NONE,
                    Health = 500f,
                    HealthRegen = 0f,
                    Weapon_ID = -1,
                    Shield_ID = -1,
                    Helmet_ID = -1,
                    Chest_ID = 3000020,
                    Boots_ID = 3000012,
                    Backpack_ID = -1,
                    DestroyOnDeath = false,
                    AutoTeleportWhenFar = false,
                    LootableOnDeath = false,
                    DropWeapons = false,
                    DropPouchContents = false,
                    CharacterVisualsData = new SL_Character.VisualData
                    {
                        Gender = Character.Gender.Male,
                        SkinIndex = 2,
                        HeadVariationIndex = 3,
                        HairStyleIndex = 3,
                        HairColorIndex = 7
                    }
                };
                _vendor.ApplyTemplate();
                _built = true;
                // Covers the case where the region scene is already active when the build
                // finishes.
                Queue(SceneManager.GetActiveScene().name);
                Log("READY seven mechanisms;native shop;NO automatic stock grants");
            }
            catch (Exception error)
            {
                Logger.LogError("[Mecanismos] BUILD_FAILED " + error);
            }
        }

        private void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == Rules.Region) Queue(scene.name);
        }

        private void Unloaded(Scene scene)
        {
            if (scene.name == Rules.Region) Cleanup();
        }

        /// <summary>
        /// Starts a fresh spawn only after a successful build, in the region, and when no vendor
        /// exists. Bumping the generation and stopping coroutines prevents two spawns from racing.
        /// </summary>
        private void Queue(string scene)
        {
            if (!_built || scene != Rules.Region || _body != null) return;
            _generation++;
            StopAllCoroutines();
            StartCoroutine(Spawn(_generation));
        }

        private IEnumerator Spawn(int token)
        {
            bool ready = false;
            // Waits up to 120 real-time half-seconds for the region to be active, fully loaded and
            // unpaused. The loop also stops as soon as the token goes stale.
            for (int attempt = 0; attempt < 120 && token == _generation; attempt++)
            {
                NetworkLevelLoader level = NetworkLevelLoader.Instance;
                if (SceneManager.GetActiveScene().name == Rules.Region && level != null &&
                    level.IsOverallLoadingDone && !level.IsGameplayPaused && CharacterManager.Instance != null)
                { ready = true; break; }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Only the master or a solo game spawns the vendor. Non-master clients in a room stop
            // here.
            if (!ready || token != _generation || PhotonNetwork.isNonMasterClientInRoom) yield break;
            yield return new WaitForSeconds(1f);
            if (token != _generation) yield break;
            // Up to three attempts two seconds apart. Each one looks for ground, spawns 0.12 above
            // it and validates the result.
            for (int attempt = 0; attempt < 3 && token == _generation; attempt++)
            {
                if (MerchantGround.TrySpot(out Vector3 point))
                {
                    try
                    {
                        _body = _vendor.Spawn(point + Vector3.up * 0.12f, null, null);
                    }
                    catch (Exception error) { Log("VENDOR_SPAWN_FAILED " + error); }
                    if (_body != null)
                    {
                        // Waits up to 25 unscaled seconds for initialization, an animator and
                        // visuals, then a further 1.5 s.
                        float until = Time.unscaledTime + 25f;
                        while (token == _generation && _body != null && (!_body.Initialized || _body.Animator == null ||
                            _body.GetComponentInChildren<CharacterVisuals>(true) == null) &&
                            Time.unscaledTime < until)
                        { yield return new WaitForSeconds(0.25f); }
                        yield return new WaitForSeconds(1.5f);
                        if (token != _generation) yield break;
                        try
                        {
                            if (_body == null || !_body.Initialized || _body.Animator == null ||
                                _body.GetComponentInChildren<CharacterVisuals>(true) == null)
                                throw new InvalidOperationException("Vendedor nativo incompleto");
                            // The vendor is moved to the spot again with the fixed yaw, made
                            // invulnerable and untargetable, and then given the shop.
                            _body.Teleport(point + Vector3.up * 0.12f, Quaternion.Euler(0f, Rules.VendorYaw, 0f));
                            _body.Invincible = true;
                            _body.QuestInvicibility = true;
                            _body.QuestNonTargetable = true;
                            MechanismShop.Attach(_body);
                            Log("VENDOR_READY " + point + ";seven items;five each;base30silver");
                        }
                        catch (Exception error)
                        {
                            Log("VENDOR_FAILED " + error);
                            // A vendor that failed setup is destroyed and cleared, so the next
                            // attempt or a later Queue can spawn a new one.
                            if (_body != null) CustomCharacters.DestroyCharacterRPC(_body);
                            _body = null;
                        }
                        if (_body != null) yield break;
                    }
                }
                yield return new WaitForSeconds(2f);
            }
            // Reached after three failed attempts or a stale token. Leaving and re-entering the
            // region retries the spawn.
            Log("VENDOR_NOT_READY;return to district to retry");
        }

        private void Log(string text)
        {
            Logger.LogMessage("[Mecanismos] " + text);
        }

        /// <summary>
        /// Invalidates any running Spawn and destroys the current vendor. Unloading the region or
        /// destroying the plugin triggers it.
        /// </summary>
        private void Cleanup()
        {
            _generation++;
            StopAllCoroutines();
            if (_body != null) CustomCharacters.DestroyCharacterRPC(_body);
            _body = null;
        }

        private void OnDestroy()
        {
            SL.OnPacksLoaded -= Build;
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneUnloaded -= Unloaded;
            Cleanup();
            // Removes the character template registered in Build, if one was created.
            _vendor?.Unregister();
        }
    }

    /// <summary>
    /// One variant: two distinct elements with positive per-hit damage. The item id comes from the
    /// catalog, and the imbue preset uses the next id.
    /// </summary>
    internal sealed class MechanismSpec
    {
        internal readonly string Key;
        internal readonly string Name;
        internal readonly int ItemId;
        internal readonly int PresetId;
        internal readonly Element First;
        internal readonly Element Second;
        internal readonly float FirstDamage;
        internal readonly float SecondDamage;

        internal MechanismSpec(string key, string name, int id, Element first, float firstDamage,
            Element second, float secondDamage)
        {
            // An empty key or name, the same element twice, or a non-positive damage is rejected.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(name) ||
                first == second || firstDamage <= 0f || secondDamage <= 0f)
                throw new ArgumentException("Mecanismo invalido");
            Key = key;
            Name = name;
            ItemId = id;
            // For example, 9301200 gives preset 9301201. Catalog ids are spaced 10 apart, so these
            // never collide.
            PresetId = id + 1;
            First = first;
            FirstDamage = firstDamage;
            Second = second;
            SecondDamage = secondDamage;
        }

        internal float Total { get { return FirstDamage + SecondDamage; } }
        internal string DamageText
        {
            // For the first catalog entry this yields "+35 fogo e +35 gelo".
            get { return "+" + FirstDamage + " " + Rules.ElementName(First) + " e +" +
                    SecondDamage + " " + Rules.ElementName(Second); }
        }
        internal string Description
        {
            get { return "Mecanismo portatil das Engrenagens. " + DamageText +
                    " por acerto na arma durante 60 segundos. Substitui a infusao atual. Uma unidade por uso."; }
        }
    }

    /// <summary>
    /// Ids and constants shared by the whole mod.
    /// </summary>
    internal static class Rules
    {
        internal const int FireVarnish = 4400041;
        internal const int Coil = 6200150;
        internal const int Stock = 5;
        internal const int Value = 30;
        internal const float Duration = 60f;
        internal const float Weight = 0.2f;
        internal const string Region = "OCK_codexsteamdistrict";
        internal const string CoilVisual = "Assets/_Prefabs/_ItemsAssets/6000000_Materials/6200000_Gems/6200150_PowerCoil_v";
        internal const float VendorX = -5f;
        internal const float VendorY = 0f;
        internal const float VendorZ = -55f;
        internal const float VendorYaw = 150f;
        /// <summary>
        /// Seven variants, each pairing two different elements, with item ids from 9301200 to
        /// 9301260.
        /// </summary>
        internal static readonly MechanismSpec[] Catalog =
        {
            new MechanismSpec("choque-termico", "Choque Termico", 9301200, Element.Fire, 35f, Element.Frost, 35f),
            new MechanismSpec("bobina-tempestade", "Bobina de Tempestade", 9301210, Element.Fire, 40f, Element.Electric, 30f),
            new MechanismSpec("chama-espectral", "Chama Espectral", 9301220, Element.Fire, 30f, Element.Ethereal, 40f),
            new MechanismSpec("tempestade-glacial", "Tempestade Glacial", 9301230, Element.Frost, 30f, Element.Electric, 40f),
            new MechanismSpec("geada-corrompida", "Geada Corrompida", 9301240, Element.Frost, 45f, Element.Decay, 30f),
            new MechanismSpec("condutor-espectral", "Condutor Espectral", 9301250, Element.Electric, 40f, Element.Ethereal, 40f),
            new MechanismSpec("veu-ruina", "Veu da Ruina", 9301260, Element.Ethereal, 40f, Element.Decay, 50f)
        };

        /// <summary>
        /// Native imbue preset id per element. Any element not listed, such as Decay, falls to the
        /// default.
        /// </summary>
        internal static int NativePreset(Element e)
        {
            switch (e)
            {
                case Element.Ethereal: return 208;
                case Element.Electric: return 207;
                case Element.Frost: return 205;
                case Element.Fire: return 203;
                default: return 211;
            }
        }

        internal static string ElementName(Element e)
        {
            switch (e)
            {
                case Element.Ethereal: return "etereo";
                case Element.Electric: return "eletrico";
                case Element.Frost: return "gelo";
                case Element.Fire: return "fogo";
                // Decay and any unlisted element share this label.
                default: return "deterioracao";
            }
        }
    }
}
