/*
 * Builds the decorative geometry of a portal house and a sanctuary: railings, upper-story walls
 * and windows, roofs with central openings, monuments, benches, paintings, segmented rings,
 * particle effects, point lights, furnishings and a procedural three-ring astrolabe mesh. Most
 * methods take a centre point and place primitives at fixed offsets from it through CreateCube,
 * CreateCylinder and CreateSphere, using materials the caller passes in. Materials and meshes
 * created here go through Own, which hands them to _assets, and objects built directly are
 * parented under _roomRoot. Both _assets and _roomRoot must therefore exist before any of these
 * methods runs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds four rails at ±3.25 around the centre, plus glow strips on the north and south
        /// rails only. Positions are centres and sizes are full extents. A rail 1.25 tall centred
        /// at y+0.72 spans y+0.095 to y+1.345, so the 0.08-tall strip at rail+0.66 sits on its top
        /// edge.
        /// </summary>
        private void CreateGalleryRailings(Vector3 center, float y, Material dark, Material glow)
        {
            float rail = y + 0.72f;
            // Each rail is 6.6 long at ±3.25, so its ends reach ±3.3. They overlap the 0.16-thick
            // perpendicular rails and close the corners.
            CreateCube("Galeria_Grade_N", center + new Vector3(0, rail, 3.25f), new Vector3(6.6f, 1.25f, 0.16f), dark, true);
            CreateCube("Galeria_Grade_S", center + new Vector3(0, rail, -3.25f), new Vector3(6.6f, 1.25f, 0.16f), dark, true);
            CreateCube("Galeria_Grade_O", center + new Vector3(-3.25f, rail, 0), new Vector3(0.16f, 1.25f, 6.6f), dark, true);
            CreateCube("Galeria_Grade_L", center + new Vector3(3.25f, rail, 0), new Vector3(0.16f, 1.25f, 6.6f), dark, true);
            CreateCube("Galeria_Grade_Luz_N", center + new Vector3(0, rail + 0.66f, 3.25f), new Vector3(6.8f, 0.08f, 0.1f), glow, false);
            CreateCube("Galeria_Grade_Luz_S", center + new Vector3(0, rail + 0.66f, -3.25f), new Vector3(6.8f, 0.08f, 0.1f), glow, false);
        }

        private void CreateUpperStoryWalls(Vector3 center, float y, float height, Material wall, Material trim, Material window)
        {
            // The corner pillars sit at the intersections of the wall lines, ±8.75 on x and ±7.75
            // on z. Only pillars and walls use height; the windows below have a fixed 2.6 height.
            Vector3[] pillars = {
                new Vector3(-8.75f, y, -7.75f), new Vector3(8.75f, y, -7.75f),
                new Vector3(-8.75f, y, 7.75f), new Vector3(8.75f, y, 7.75f)
            };
            for (int i = 0; i < pillars.Length; i++)
                CreateCube("Andar2_Pilar_" + i, center + pillars[i], new Vector3(0.75f, height, 0.75f), trim, true);

            // Each north/south half-wall is 5.4 wide centred at ±5.6, spanning 2.9 to 8.3. That
            // leaves a 5.8 gap in the middle for the 4.8-wide window.
            CreateCube("Andar2_Norte_E", center + new Vector3(-5.6f, y, 7.78f), new Vector3(5.4f, height, 0.42f), wall, true);
            CreateCube("Andar2_Norte_D", center + new Vector3(5.6f, y, 7.78f), new Vector3(5.4f, height, 0.42f), wall, true);
            CreateCube("Andar2_Sul_E", center + new Vector3(-5.6f, y, -7.78f), new Vector3(5.4f, height, 0.42f), wall, true);
            CreateCube("Andar2_Sul_D", center + new Vector3(5.6f, y, -7.78f), new Vector3(5.4f, height, 0.42f), wall, true);
            // East/west halves are 5.2 long centred at z ±5, spanning 2.4 to 7.6. That leaves a
            // 4.8 gap for the 4.4-wide side window.
            CreateCube("Andar2_Oeste_N", center + new Vector3(-8.78f, y, 5f), new Vector3(0.42f, height, 5.2f), wall, true);
            CreateCube("Andar2_Oeste_S", center + new Vector3(-8.78f, y, -5f), new Vector3(0.42f, height, 5.2f), wall, true);
            CreateCube("Andar2_Leste_N", center + new Vector3(8.78f, y, 5f), new Vector3(0.42f, height, 5.2f), wall, true);
            CreateCube("Andar2_Leste_S", center + new Vector3(8.78f, y, -5f), new Vector3(0.42f, height, 5.2f), wall, true);

            // The windows sit at ±7.72, inside the depth of the 0.42-thick walls centred at ±7.78,
            // so they do not stick out past either wall face.
            CreateCube("Vitral_Norte", center + new Vector3(0, y, 7.72f), new Vector3(4.8f, 2.6f, 0.08f), window, true);
            CreateCube("Vitral_Sul", center + new Vector3(0, y, -7.72f), new Vector3(4.8f, 2.6f, 0.08f), window, true);
            CreateCube("Vitral_Oeste", center + new Vector3(-8.72f, y, 0), new Vector3(0.08f, 2.6f, 4.4f), window, true);
            CreateCube("Vitral_Leste", center + new Vector3(8.72f, y, 0), new Vector3(0.08f, 2.6f, 4.4f), window, true);
        }

        /// <summary>
        /// Four slabs frame an open square in the middle of the roof. The north/south slabs span z
        /// 2.7 to 8.0. The east/west slabs span x 3.7 to 9.4 and z ±2.75. The cyan strips run along
        /// the edges of that opening.
        /// </summary>
        private void CreatePortalHouseRoof(Vector3 center, float y, Material roof, Material trim, Material cyan)
        {
            CreateCube("Casa_Teto_N", center + new Vector3(0, y, 5.35f), new Vector3(18.8f, 0.42f, 5.3f), roof, true);
            CreateCube("Casa_Teto_S", center + new Vector3(0, y, -5.35f), new Vector3(18.8f, 0.42f, 5.3f), roof, true);
            CreateCube("Casa_Teto_O", center + new Vector3(-6.55f, y, 0), new Vector3(5.7f, 0.42f, 5.5f), roof, true);
            CreateCube("Casa_Teto_L", center + new Vector3(6.55f, y, 0), new Vector3(5.7f, 0.42f, 5.5f), roof, true);
            CreateCube("Claraboia_N", center + new Vector3(0, y + 0.1f, 2.82f), new Vector3(5.4f, 0.1f, 0.13f), cyan, false);
            CreateCube("Claraboia_S", center + new Vector3(0, y + 0.1f, -2.82f), new Vector3(5.4f, 0.1f, 0.13f), cyan, false);
            // The cornices hang 0.18 below the roof height and lie just beyond the slab edges at
            // ±8.0.
            CreateCube("Casa_Cornija_N", center + new Vector3(0, y - 0.18f, 8.05f), new Vector3(19.4f, 0.35f, 0.45f), trim, true);
            CreateCube("Casa_Cornija_S", center + new Vector3(0, y - 0.18f, -8.05f), new Vector3(19.4f, 0.35f, 0.45f), trim, true);
        }

        private void CreatePortalMonuments(Vector3 center, Material baseMaterial, Material stone, Material cyan, Material amber)
        {
            // The offsets are not mirrored on z: the west pair sits at 4.9 and -4.5, the east pair
            // at 6.2 and -6.2.
            Vector3[] offsets = {
                new Vector3(-6.5f, 0, 4.9f), new Vector3(6.5f, 0, 6.2f),
                new Vector3(-6.5f, 0, -4.5f), new Vector3(6.5f, 0, -6.2f)
            };
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 p = center + offsets[i];
                CreateCube("Monumento_Base_" + i, p + new Vector3(0, 0.35f, 0), new Vector3(1.5f, 0.7f, 1.5f), baseMaterial, true);
                CreateCylinder("Monumento_Coluna_" + i, p + new Vector3(0, 1.25f, 0), new Vector3(0.52f, 0.9f, 0.52f), stone, false);
                // Even indices get cyan crowns and odd indices get amber. Each crown is tilted 25°
                // on x and z, with yaw stepping 20° per index: 45, 65, 85, 105.
                GameObject crown = CreateCube("Monumento_Coroa_" + i, p + new Vector3(0, 2.25f, 0), new Vector3(0.55f, 1.1f, 0.55f), i % 2 == 0 ? cyan : amber, false);
                crown.transform.rotation = Quaternion.Euler(25, 45 + i * 20, 25);
            }
        }

        private void CreatePortalBenches(Vector3 center, Material seat, Material legs)
        {
            // Each call creates a new cushion material. Gloss is lowered only when the shader
            // exposes _Glossiness.
            Material cushion = CreateMaterial(new Color(0.25f, 0.13f, 0.12f), Color.black);
            if (cushion.HasProperty("_Glossiness")) cushion.SetFloat("_Glossiness", 0.02f);
            // Two benches are placed side by side at x offsets -4.5 and 0, both on the z 5.8 line.
            float[] offsets = { -4.5f, 0f };
            foreach (float offset in offsets)
            {
                CreateCube("Banco_Assento", center + new Vector3(offset, 0.72f, 5.8f), new Vector3(3.2f, 0.25f, 0.85f), seat, true);
                // The seat top is at 0.72 + 0.125 = 0.845, so the 0.1-thick cushion centred at
                // 0.895 rests exactly on it.
                CreateCube("CasaDetalhe_Banco_Almofada", center + new Vector3(offset, 0.895f, 5.8f), new Vector3(3f, 0.1f, 0.75f), cushion, false);
                // The legs stand at ±1.15 from the bench centre. Being 0.72 tall and centred at
                // 0.36, they span from the floor to the seat.
                CreateCube("Banco_Pe_E", center + new Vector3(offset - 1.15f, 0.36f, 5.8f), new Vector3(0.28f, 0.72f, 0.7f), legs, true);
                CreateCube("Banco_Pe_D", center + new Vector3(offset + 1.15f, 0.36f, 5.8f), new Vector3(0.28f, 0.72f, 0.7f), legs, true);
            }
        }

        private void CreateWallPainting(
            string name,
            Vector3 position,
            Quaternion rotation,
            Vector2 size,
            Material frame,
            Material art)
        {
            // The frame is 0.3 larger than the art in both directions, which leaves a 0.15 border,
            // and 0.14 deep.
            GameObject frameObj = CreateCube(
                name + "_Moldura",
                position,
                new Vector3(size.x + 0.3f, size.y + 0.3f, 0.14f),
                frame,
                false);
            frameObj.transform.rotation = rotation;

            // The -0.09 offset is rotated with the painting, so it always points out of the
            // frame's front face. The 0.06-deep art spans -0.12 to -0.06, which sticks out 0.05
            // past the frame face at -0.07.
            GameObject artObj = CreateCube(
                name + "_Arte",
                position + rotation * new Vector3(0, 0, -0.09f),
                new Vector3(size.x, size.y, 0.06f),
                art,
                false);
            artObj.transform.rotation = rotation;
        }

        private void CreateVerticalPortalRing(
            Vector3 center,
            float radius,
            int segments,
            Material material,
            string name)
        {
            // Each segment is one arc length plus 0.06 of overlap so neighbours touch without
            // gaps. For example, radius 2 with 24 segments gives 12.566/24 + 0.06 ≈ 0.584. With
            // zero segments the loop creates nothing.
            float length = Mathf.PI * 2 * radius / segments + 0.06f;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * 360f / segments;
                float rad = angle * Mathf.Deg2Rad;
                // The ring lies in the XY plane at the centre's z, so it stands upright and faces
                // along z.
                Vector3 position = center + new Vector3(
                    Mathf.Cos(rad) * radius,
                    Mathf.Sin(rad) * radius,
                    0
                );
                GameObject segment = CreateCube(
                    name + "_" + i,
                    position,
                    new Vector3(0.2f, length, 0.28f),
                    material,
                    false);
                // Rotating by the same angle about z turns the segment's long local y axis onto
                // the tangent. At angle 0 the segment sits at (r, 0) and points straight up.
                segment.transform.rotation = Quaternion.Euler(0, 0, angle);
            }
        }

        /// <summary>
        /// Only the exact name "Posto_Gelo_Particulas" takes the legacy effect. Every other name
        /// goes to CreateBluePortalParticles with the same arguments.
        /// </summary>
        private void CreatePortalParticles(string name, Vector3 position, bool rising)
        {
            if (name == "Posto_Gelo_Particulas")
            {
                CreateLegacyPortalParticles(name, position, rising);
                return;
            }

            CreateBluePortalParticles(name, position, rising);
        }

        private void CreateLegacyPortalParticles(string name, Vector3 position, bool rising)
        {
            GameObject particleObject = new GameObject(name);
            // The object is parented with world position kept, and then its world position is set
            // directly.
            particleObject.transform.SetParent(_roomRoot.transform, true);
            particleObject.transform.position = position;
            // Rotating -90° about x turns the local +z axis, along which a cone shape emits, to
            // point upward.
            if (rising)
                particleObject.transform.rotation = Quaternion.Euler(-90, 0, 0);

            ParticleSystem particles = particleObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            // World simulation space leaves particles already emitted where they are if the object
            // moves later.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Rising particles live longer (2.8 s vs 1.6 s), move faster and are smaller. The
            // non-rising variant has a higher rate and cap, so it reads as a denser, slower haze.
            main.startLifetime = rising ? 2.8f : 1.6f;
            main.startSpeed = rising ? 1.05f : 0.22f;
            main.startSize = rising ? 0.09f : 0.14f;
            main.startColor = rising
                ? new Color(0.18f, 0.72f, 1f, 0.85f)
                : new Color(0.1f, 0.55f, 1f, 0.58f);
            main.maxParticles = rising ? 100 : 140;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rising ? 24f : 34f;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = rising
                ? ParticleSystemShapeType.Cone
                : ParticleSystemShapeType.Circle;
            shape.radius = rising ? 1.35f : 1.45f;
            if (rising)
                shape.angle = 11f;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime =
                particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            // Colour over lifetime multiplies the start colour. Alpha rises from 0 to 0.9 by 18%
            // of life and fades back to 0 at death, so particles neither pop in nor pop out.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] {
                    new GradientColorKey(new Color(0.1f, 0.48f, 1f), 0f),
                    new GradientColorKey(new Color(0.42f, 0.92f, 1f), 0.55f),
                    new GradientColorKey(new Color(0.08f, 0.3f, 0.85f), 1f)
                },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.9f, 0.18f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = gradient;

            // The legacy additive shader is tried under two names. If neither is found, or there
            // is no renderer, the particle material is left unchanged.
            ParticleSystemRenderer renderer = particleObject.GetComponent<ParticleSystemRenderer>();
            Shader particleShader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (particleShader == null)
                particleShader = Shader.Find("Particles/Additive");
            if (renderer != null && particleShader != null)
            {
                Material particleMaterial = Own(new Material(particleShader));
                // The tint is set only when the shader has _TintColor.
                if (particleMaterial.HasProperty("_TintColor"))
                    particleMaterial.SetColor("_TintColor", new Color(0.18f, 0.72f, 1f, 0.82f));
                renderer.material = particleMaterial;
            }
            // Play is called explicitly after all modules are configured.
            particles.Play();
        }

        /// <summary>
        /// Creates a point light under _roomRoot at a world position, with shadows turned off.
        /// </summary>
        private void CreateLight(string name, Vector3 position, Color color, float range, float intensity)
        {
            GameObject lightObject = new GameObject(name);
            lightObject.transform.SetParent(_roomRoot.transform, true);
            lightObject.transform.position = position;
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
        }

        private Material CreateMaterial(Color color, Color emission)
        {
            // Falls back to the "Diffuse" shader when "Standard" cannot be found.
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            Material m = Own(new Material(shader));
            m.color = color;
            // Emission is enabled only for shaders that have _EmissionColor. Callers passing
            // Color.black still get the keyword enabled, which is why SanctuaryStone disables it
            // again.
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
            }
            return m;
        }

        /// <summary>
        /// Formats each component to one decimal using the current culture, so the separator
        /// follows it. For example, (1.24, 0, -3) gives "(1.2, 0.0, -3.0)".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return
                "(" + value.x.ToString("0.0") +
                ", " + value.y.ToString("0.0") +
                ", " + value.z.ToString("0.0") + ")";
        }
        private void CreateHouseWarmFixtures(Vector3 center, Material stone)
        {
            // Copying the stone material keeps its shader and textures while giving the iron its
            // own colour, so stone itself is not recoloured.
            Material iron = Own(new Material(stone));
            iron.color = new Color(0.40f, 0.32f, 0.20f);
            // Emission components above 1 (1.20 red) make the lamp glass brighter than its base
            // colour.
            Material lamp = CreateMaterial(
                new Color(0.55f, 0.38f, 0.19f),
                new Color(1.20f, 0.70f, 0.28f));

            // The loop runs for side = -1 and 1 only, giving two pendants mirrored at x ±5.5. No
            // Light component is added.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 pendant = center + new Vector3(side * 5.5f, 4.6f, -2.8f);
                // Corrente e trio superior/inferior dão escala e funcionalidade visual.
                CreateCylinder("CasaDetalhe_Luminaria_Corrente", pendant + Vector3.up * 1.11f,
                    new Vector3(0.035f, 0.925f, 0.035f), iron, false);
                CreateCylinder("CasaDetalhe_Luminaria_Tampa", pendant + Vector3.up * 0.24f,
                    new Vector3(0.55f, 0.045f, 0.55f), iron, false);
                CreateCylinder("CasaDetalhe_Luminaria_Base", pendant - Vector3.up * 0.24f,
                    new Vector3(0.48f, 0.045f, 0.48f), iron, false);
                CreateSphere("CasaDetalhe_Luminaria_Vidro", pendant, new Vector3(0.3f, 0.42f, 0.3f),
                    lamp, false);
                // Two vertical ribs sit 0.2 to either side of the glass.
                for (int rib = -1; rib <= 1; rib += 2)
                    CreateCylinder("CasaDetalhe_Luminaria_Grade", pendant + new Vector3(rib * 0.2f, 0, 0),
                        new Vector3(0.035f, 0.22f, 0.035f), iron, false);
            }
            Logger.LogMessage(
                "[SalaPreta] Luzes quentes existentes com2 luminarias visiveis; sem luzes novas ou sombras.");
        }

        private void CreatePortalHousePersonalization(
            Vector3 center,
            Material stone,
            Material dark,
            Material blue,
            Material gold,
            Material red,
            Material green)
        {
            // Book colours cycle through this array by index modulo its length, so adding
            // materials changes the pattern.
            Material[] books = { red, green, dark };
            Material paper = CreateMaterial(
                new Color(0.68f, 0.72f, 0.74f), Color.black);

            // Estante: uma composição de compósitos e livros, próxima da casa.
            Vector3 shelf = center + new Vector3(-7.8f, 0.2f, -0.65f);
            // Two side panels stand at ±0.72 on z, just outside the 1.55-long shelves, whose ends
            // are at ±0.775.
            for (int side = -1; side <= 1; side += 2)
                CreateCube("CasaDetalhe_Estante_Lateral", shelf + new Vector3(0, 1f, side * 0.72f),
                    new Vector3(0.55f, 2f, 0.12f), stone, false);
            // Shelves sit at 0.12, 0.87 and 1.62 above the shelf origin.
            for (int level = 0; level < 3; level++)
            {
                float y = 0.12f + level * 0.75f;
                CreateCube("CasaDetalhe_Estante_Prateleira", shelf + new Vector3(0, y, 0),
                    new Vector3(0.6f, 0.09f, 1.55f), stone, false);
                // There are five books per level, spaced 0.24 apart from -0.5 to 0.46, giving 15
                // in total. Heights alternate 0.45 and 0.53. The colour index (book + level) % 3
                // shifts the pattern by one on each level.
                for (int book = 0; book < 5; book++)
                    CreateCube("CasaDetalhe_Livro_Estante",
                        shelf + new Vector3(0, y + 0.3f, -0.5f + book * 0.24f),
                        new Vector3(0.39f, 0.45f + (book % 2) * 0.08f, 0.16f),
                        books[(book + level) % books.Length], false);
            }
            // The top slab is centred at 2.04, so its upper surface is at 2.08 above the shelf
            // origin.
            CreateCube("CasaDetalhe_Estante_Topo", shelf + Vector3.up * 2.04f,
                new Vector3(0.6f, 0.08f, 1.55f), stone, false);

            // Mesa de estudo: compósito largo, livros abertos, livros empilhados e tinteiro.
            Vector3 desk = center + new Vector3(-4.8f, 6.85f, 6.6f);
            // The desk origin is 6.85 above the centre, so the desk and the tall astrolabe
            // pedestal below share that height.
            for (int side = -1; side <= 1; side += 2)
                CreateCylinder("CasaDetalhe_Mesa_Pe", desk + new Vector3(side * 0.85f, 0.4f, 0),
                    new Vector3(0.28f, 0.4f, 0.28f), stone, false);
            CreateCube("CasaDetalhe_Mesa_Tampo", desk + new Vector3(0, 0.88f, 0),
                new Vector3(2.4f, 0.16f, 0.95f), stone, false);
            // The two halves of the open book sit ±0.19 from the middle and are tilted ±8° about
            // z, so they form a shallow V.
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject spread = CreateCube("CasaDetalhe_Livro_Aberto",
                    desk + new Vector3(side * 0.19f, 1.02f, 0),
                    new Vector3(0.38f, 0.05f, 0.5f), paper, false);
                spread.transform.rotation = Quaternion.Euler(0, 0, side * 8f);
            }
            // The stacked books use books[level] directly. The loop stops at 3, which matches the
            // array's three entries.
            for (int level = 0; level < 3; level++)
                CreateCube("CasaDetalhe_Livros_Empilhados",
                    desk + new Vector3(-0.82f, 1.01f + level * 0.075f, 0.05f),
                    new Vector3(0.43f, 0.065f, 0.58f), books[level], false);
            CreateCylinder("CasaDetalhe_Tinteiro", desk + new Vector3(0.82f, 1.04f, 0.15f),
                new Vector3(0.14f, 0.07f, 0.14f), dark, false);
            // The desk top is centred at 0.88 and is 0.16 thick, so its surface is at 0.96, where
            // this candle's foot sits.
            CreateHouseCandle(desk + new Vector3(0.7f, 0.96f, -0.22f), stone, paper, gold);
            // The shelf origin is at 0.2 and its top surface is 2.08 above that. The second candle
            // therefore stands at 2.28, on top of the shelf.
            CreateHouseCandle(center + new Vector3(-7.8f, 2.28f, -0.65f), stone, paper, gold);

            // Relíquias: dois astrolábios sobre pedestais, um alto e outro baixo.
            Vector3 pedestal = center + new Vector3(-7.25f, 6.85f, 0f);
            CreateCylinder("CasaDetalhe_Astrolabio_Base", pedestal + Vector3.up * 0.1f,
                new Vector3(1f, 0.1f, 1f), stone, false);
            CreateCylinder("CasaDetalhe_Astrolabio_Haste", pedestal + Vector3.up * 0.6f,
                new Vector3(0.16f, 0.4f, 0.16f), dark, false);
            // The tall astrolabe uses full scale, with blue rings and a gold core.
            CreateHouseAstrolabe(pedestal + Vector3.up * 1.55f, blue, gold);

            Vector3 lowAltar = center + new Vector3(-7.7f, 0.2f, -6.4f);
            CreateCylinder("CasaDetalhe_Reliquia_Base", lowAltar + Vector3.up * 0.13f,
                new Vector3(0.9f, 0.13f, 0.9f), stone, false);
            CreateCylinder("CasaDetalhe_Reliquia_Suporte", lowAltar + Vector3.up * 0.57f,
                new Vector3(0.42f, 0.31f, 0.42f), stone, false);
            // The low relic uses the same generator at 0.45 scale with the materials swapped: gold
            // rings and a blue core.
            CreateHouseAstrolabe(lowAltar + Vector3.up * 1.25f, gold, blue, 0.45f);
            Logger.LogMessage(
                "[SalaPreta] Casa personalizada: estante15 livros, mesa de estudo,2 velas e2 astrolabios; sem novas luzes/colisores.");
        }

        /// <summary>
        /// The wick material is passed as wax, and the callers give it the pale paper material.
        /// Parts are stacked upward from the foot: plate, wax body, flame.
        /// </summary>
        private void CreateHouseCandle(
            Vector3 foot, Material stone, Material wax, Material flame)
        {
            CreateCylinder("CasaDetalhe_Vela_Prato", foot + Vector3.up * 0.025f,
                new Vector3(0.22f, 0.025f, 0.22f), stone, false);
            CreateCylinder("CasaDetalhe_Vela_Cera", foot + Vector3.up * 0.16f,
                new Vector3(0.09f, 0.11f, 0.09f), wax, false);
            CreateSphere("CasaDetalhe_Vela_Chama", foot + Vector3.up * 0.32f,
                new Vector3(0.045f, 0.09f, 0.045f), flame, false);
        }

        /// <summary>
        /// Builds one mesh holding three thin tori. Each torus has a major radius of 0.82 and a
        /// tube radius of 0.035, times scale, and the tori are tilted against each other. A sphere
        /// at the origin forms the core.
        /// </summary>
        private void CreateHouseAstrolabe(
            Vector3 origin, Material ring, Material core, float scale = 1f)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Each torus has 48 × 6 = 288 vertices and 576 triangles. All three give 864 vertices,
            // which stays within the default 16-bit index limit.
            const int ringSegments = 48, tubeSegments = 6;

            for (int set = 0; set < 3; set++)
            {
                // Set 0 lies flat in the XY plane. Set 1 is rotated (65, 60, 0) and set 2 is
                // rotated (0, 120, 55), so the rings cross like a gimbal.
                Quaternion orient = Quaternion.Euler(
                    set == 1 ? 65f : 0f, set * 60f, set == 2 ? 55f : 0f);
                // Vertices of every set share one list, so each set's indices are offset by the
                // count already present.
                int startVertex = vertices.Count;
                for (int ringIndex = 0; ringIndex < ringSegments; ringIndex++)
                    for (int tubeIndex = 0; tubeIndex < tubeSegments; tubeIndex++)
                    {
                        float a = ringIndex * Mathf.PI * 2f / ringSegments;
                        float b = tubeIndex * Mathf.PI * 2f / tubeSegments;
                        Vector3 center = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                        // This is the standard torus equation. The point on the main circle is
                        // pushed outward by the tube's cosine and along z by its sine, before the
                        // set's rotation and the scale are applied.
                        Vector3 offset = center * (0.82f + 0.035f * Mathf.Cos(b))
                            + Vector3.forward * (0.035f * Mathf.Sin(b));
                        vertices.Add(orient * offset * scale);
                        uvs.Add(new Vector2(
                            ringIndex / (float)ringSegments,
                            tubeIndex / (float)tubeSegments));
                    }
                for (int ringIndex = 0; ringIndex < ringSegments; ringIndex++)
                    for (int tubeIndex = 0; tubeIndex < tubeSegments; tubeIndex++)
                    {
                        // Neighbour indices wrap with modulo on both axes, so the last column and
                        // row connect back to the first. No seam vertices are duplicated.
                        int current = startVertex + ringIndex * tubeSegments + tubeIndex;
                        int nextRing = startVertex +
                            ((ringIndex + 1) % ringSegments) * tubeSegments + tubeIndex;
                        int nextTube = startVertex + ringIndex * tubeSegments +
                            ((tubeIndex + 1) % tubeSegments);
                        int nextBoth = startVertex +
                            ((ringIndex + 1) % ringSegments) * tubeSegments +
                            ((tubeIndex + 1) % tubeSegments);
                        // Each grid cell is split into two triangles that share the
                        // nextRing–nextTube diagonal.
                        triangles.AddRange(new[] {
                            current, nextRing, nextTube, nextTube, nextRing, nextBoth
                        });
                    }
            }

            // A new mesh is built and owned on every call. The two astrolabes do not share
            // geometry.
            Mesh astrolabe = Own(new Mesh());
            astrolabe.name = "Astrolabio_3_Aneis";
            astrolabe.SetVertices(vertices);
            astrolabe.SetUVs(0, uvs);
            astrolabe.SetTriangles(triangles, 0);
            // Normals are recalculated from the shared vertices, which gives smooth shading around
            // each tube.
            astrolabe.RecalculateNormals();
            astrolabe.RecalculateBounds();

            // Vertices are relative to the origin, and the object is placed there without
            // rotation, so the per-set orientations are the only tilt.
            GameObject rings = new GameObject("CasaDetalhe_Astrolabio_Aneis");
            rings.transform.SetParent(_roomRoot.transform, true);
            rings.transform.position = origin;
            rings.AddComponent<MeshFilter>().sharedMesh = astrolabe;
            rings.AddComponent<MeshRenderer>().sharedMaterial = ring;
            CreateSphere("CasaDetalhe_Astrolabio_Nucleo", origin,
                Vector3.one * 0.18f * scale, core, false);
        }

        /// <summary>
        /// Passes the object to _assets.Own and returns its result, so creation and ownership can
        /// be written inline.
        /// </summary>
        private T Own<T>(T value) where T : UnityEngine.Object
        {
            return _assets.Own(value);
        }

        private Material SanctuaryStone(Color tint)
        {
            // Emission is switched off, undoing the keyword CreateMaterial enables for the
            // Standard shader.
            Material result = CreateMaterial(tint, Color.black);
            result.DisableKeyword("_EMISSION");
            // The diffuse texture is assigned whatever LoadTextureAsset returns. The normal map is
            // applied only if it loaded and the shader has _BumpMap.
            result.mainTexture = LoadTextureAsset(
                "Fenda/rocky_terrain_diff_1k.jpg", false, false);
            Texture2D normal = LoadTextureAsset(
                "Fenda/rocky_terrain_nor_gl_1k.jpg", true, false);
            if (result.HasProperty("_Glossiness"))
                result.SetFloat("_Glossiness", 0.14f);
            if (normal != null && result.HasProperty("_BumpMap"))
            {
                result.SetTexture("_BumpMap", normal);
                result.SetFloat("_BumpScale", 0.38f);
                // The Standard shader reads _BumpMap only when _NORMALMAP is enabled.
                result.EnableKeyword("_NORMALMAP");
            }
            return result;
        }

        private void CreateSanctuaryArchitecture(Vector3 center, float eaves)
        {
            Material supplyWood;
            // Only the first material from GetSupplyMaterials is used here; the second is
            // discarded.
            GetSupplyMaterials(out supplyWood, out _);
            // Wood is a copy of the supplyWood material, keeping its shader and textures,
            // recoloured without altering supplyWood.
            Material wood = Own(new Material(supplyWood));
            wood.color = new Color(0.60f, 0.47f, 0.34f);
            wood.DisableKeyword("_EMISSION");
            Material stone = SanctuaryStone(new Color(0.34f, 0.43f, 0.46f));
            Material glass = CreateMaterial(
                new Color(0.14f, 0.22f, 0.23f),
                new Color(0.19f, 0.12f, 0.035f));

            // Trapézio inclinado e claraboia real. A cornija é sólida; a abertura
            // mantém largura uniforme e não cria arco/invasão no portal.
            Vector3[] outer = SanctuaryRoofCorners(eaves, false);
            // The opening corners are raised 3.2 above the eaves. Each panel therefore slopes
            // upward from the outer edge to the skylight.
            Vector3[] opening = SanctuaryRoofCorners(eaves, true);
            // For each side i, the panel runs from outer edge i→next to the matching opening edge.
            // Around it go three beams: the outer edge, the hip from the outer corner up to the
            // opening corner, and the opening edge. The hip is lifted 0.09, probably to keep it
            // off the panel surface.
            for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) % 4;
                CreateSanctuaryRoofPanel(center,
                    new[] { outer[i], outer[next], opening[next], opening[i] }, stone, i);
                SanctuaryBeam(center, outer[i], outer[next], 0.20f, wood);
                SanctuaryBeam(center, outer[i] + Vector3.up * 0.09f,
                    opening[i] + Vector3.up * 0.09f, 0.16f, wood);
                SanctuaryBeam(center, opening[i], opening[next], 0.18f, wood);
            }

            // Pilares e cornija em madeira marcam a fachada sem cobrir o portal.
            float[] poleX = { -8.8f, -3.25f, 3.25f, 8.8f };
            // Four poles stand along the front at z -7.98. With the half-height convention
            // SanctuaryBeam also uses, a y scale of 3.28 centred at 3.28 spans 0 to 6.56, reaching
            // the ring beams at 6.6.
            foreach (float x in poleX)
            {
                GameObject pole = CreateCylinder("Santuario_Fachada_Pilar",
                    center + new Vector3(x, 3.28f, -7.98f),
                    new Vector3(0.34f, 3.28f, 0.34f), wood, false);
                VillageShadowsOff(pole);
            }
            // These four beams form a ring at height 6.6 around the ±9 × ±8 footprint.
            SanctuaryBeam(center, new Vector3(-9f, 6.6f, -8.03f),
                new Vector3(9f, 6.6f, -8.03f), 0.24f, wood);
            SanctuaryBeam(center, new Vector3(-9f, 6.6f, 8.03f),
                new Vector3(9f, 6.6f, 8.03f), 0.24f, wood);
            SanctuaryBeam(center, new Vector3(-9f, 6.6f, -8f),
                new Vector3(-9f, 6.6f, 8f), 0.24f, wood);
            SanctuaryBeam(center, new Vector3(9f, 6.6f, -8f),
                new Vector3(9f, 6.6f, 8f), 0.24f, wood);

            // Janelas frontais com vigas cruzadas acima delas.
            float[] windowX = { -6f, 6f };
            // Windows sit at x ±6 on the front face. Above each, two beams crossing from 7.02 to
            // 10.6 form an X 3.4 wide.
            foreach (float x in windowX)
            {
                CreateSanctuaryWindow(center + new Vector3(x, 0f, -8.06f), wood, glass);
                SanctuaryBeam(center, new Vector3(x - 1.7f, 7.02f, -8.06f),
                    new Vector3(x + 1.7f, 10.6f, -8.06f), 0.16f, wood);
                SanctuaryBeam(center, new Vector3(x + 1.7f, 7.02f, -8.06f),
                    new Vector3(x - 1.7f, 10.6f, -8.06f), 0.16f, wood);
            }
            Logger.LogMessage(
                "[Santuario] Telhado inclinado fechado com claraboia aberta;madeira,janelas arqueadas e pedra1K;duas portas/escada/portal intactos.");
        }

        /// <summary>
        /// Returns four corners in the order (-x,-z), (+x,-z), (+x,+z), (-x,+z), which the roof
        /// loop pairs as i and i+1. For example, eaves 7 gives outer corners ±9.8 × ±8.8 at y 7 and
        /// opening corners ±2.7 at y 10.2.
        /// </summary>
        internal static Vector3[] SanctuaryRoofCorners(float eaves, bool opening)
        {
            float half = opening ? 2.7f : 9.8f;
            float depth = opening ? 2.7f : 8.8f;
            float height = eaves + (opening ? 3.2f : 0f);
            return new[] {
                new Vector3(-half, height, -depth), new Vector3(half, height, -depth),
                new Vector3(half, height, depth), new Vector3(-half, height, depth)
            };
        }

        /// <summary>
        /// Places one cylinder from a to b, offset by origin.
        /// </summary>
        private void SanctuaryBeam(
            Vector3 origin, Vector3 a, Vector3 b, float width, Material wood)
        {
            // The cylinder is centred at the midpoint, with its y scale set to half the a–b
            // distance. A cylinder two units tall per unit of y scale therefore ends exactly at a
            // and b. If a equals b, the y scale is zero.
            GameObject beam = CreateCylinder(
                "Santuario_Madeira_Entalhada",
                origin + (a + b) * 0.5f,
                new Vector3(width, (b - a).magnitude * 0.5f, width),
                wood,
                false);
            // Aligning local up with b - a lays the cylinder's long axis along the segment,
            // whichever direction it points.
            beam.transform.rotation = Quaternion.FromToRotation(Vector3.up, b - a);
            VillageShadowsOff(beam);
        }
    }
}
