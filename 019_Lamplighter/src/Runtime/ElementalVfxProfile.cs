/*
 * Maps a LanternElement to one of six fixed bundles of visual-effect settings: colours for core,
 * body, edge, secondary particles and light, plus speeds, spreads, noise amounts, emission rates
 * and a light intensity. Resolve is the only way to get a profile, since the constructor is
 * private. Each call for the same element returns the same shared static instance. Any element
 * without its own case gets the Fire profile.
 */
using Lamplighter.Core;
using UnityEngine;

namespace Lamplighter.Runtime
{
    internal sealed class ElementalVfxProfile
    {
        /// <summary>
        /// Each of the six profiles uses a different one of these styles.
        /// </summary>
        internal enum SecondaryStyle { Embers, Crystals, Arcs, ToxicMotes, SpiritWisps, MetalSparks }

        /// <summary>
        /// A display label. It can differ from the element it belongs to: Electric is labelled
        /// "Lightning" and Physical is labelled "Copper".
        /// </summary>
        internal string Name { get; private set; }
        internal Color CoreColor { get; private set; }
        internal Color BodyColor { get; private set; }
        internal Color EdgeColor { get; private set; }
        internal Color SecondaryColor { get; private set; }
        internal Color LightColor { get; private set; }
        internal SecondaryStyle Style { get; private set; }
        internal float BodySpeed { get; private set; }
        internal float OuterSpeed { get; private set; }
        internal float SecondarySpeed { get; private set; }
        internal float BodySpread { get; private set; }
        internal float OuterSpread { get; private set; }
        internal float BodyNoise { get; private set; }
        internal float OuterNoise { get; private set; }
        internal float CoreRate { get; private set; }
        internal float BodyRate { get; private set; }
        internal float OuterRate { get; private set; }
        internal float SecondaryRate { get; private set; }
        internal float LightIntensity { get; private set; }

        /// <summary>
        /// Arguments are positional and mostly same-typed floats, so swapping two of them still
        /// compiles but silently swaps the effect values. Every property is assigned only here,
        /// which leaves a profile unchanged after it is built.
        /// </summary>
        private ElementalVfxProfile(string name, Color core, Color body, Color edge, Color secondary,
            Color light, SecondaryStyle style, float bodySpeed, float outerSpeed, float secondarySpeed,
            float bodySpread, float outerSpread, float bodyNoise, float outerNoise,
            float coreRate, float bodyRate, float outerRate, float secondaryRate, float lightIntensity)
        {
            Name = name; CoreColor = core; BodyColor = body; EdgeColor = edge;
            SecondaryColor = secondary; LightColor = light; Style = style;
            BodySpeed = bodySpeed; OuterSpeed = outerSpeed; SecondarySpeed = secondarySpeed;
            BodySpread = bodySpread; OuterSpread = outerSpread;
            BodyNoise = bodyNoise; OuterNoise = outerNoise;
            CoreRate = coreRate; BodyRate = bodyRate; OuterRate = outerRate;
            SecondaryRate = secondaryRate; LightIntensity = lightIntensity;
        }

        /// <summary>
        /// The default branch catches every element not listed above, including values outside the
        /// enum. That means a new element shows fire visuals until it gets its own case.
        /// </summary>
        internal static ElementalVfxProfile Resolve(LanternElement element)
        {
            switch (element)
            {
                case LanternElement.Frost: return Frost;
                case LanternElement.Electric: return Electric;
                case LanternElement.Decay: return Decay;
                case LanternElement.Ethereal: return Ethereal;
                case LanternElement.Physical: return Physical;
                default: return Fire;
            }
        }

        /// <summary>
        /// Trace of the floats, in constructor order: body speed 7.7, outer speed 5.1, secondary
        /// speed 8.8, body spread 6, outer spread 14, body noise 0.2, outer noise 0.52, then rates
        /// core 48, body 34, outer 18, secondary 30, and light intensity 1.05.
        /// </summary>
        private static readonly ElementalVfxProfile Fire = new ElementalVfxProfile(
            "Fire", new Color(1f, 0.97f, 0.72f), new Color(1f, 0.33f, 0.035f), new Color(0.7f, 0.035f, 0.005f),
            new Color(1f, 0.68f, 0.12f), new Color(1f, 0.32f, 0.04f), SecondaryStyle.Embers,
            7.7f, 5.1f, 8.8f, 6f, 14f, 0.2f, 0.52f, 48f, 34f, 18f, 30f, 1.05f);

        private static readonly ElementalVfxProfile Frost = new ElementalVfxProfile(
            "Frost", new Color(0.93f, 1f, 1f), new Color(0.28f, 0.82f, 1f), new Color(0.07f, 0.26f, 0.65f),
            new Color(0.72f, 0.96f, 1f), new Color(0.28f, 0.72f, 1f), SecondaryStyle.Crystals,
            7.3f, 4.4f, 6.8f, 4.5f, 10f, 0.1f, 0.28f, 46f, 30f, 15f, 24f, 0.9f);

        /// <summary>
        /// This profile has the highest secondary speed (12.5), core rate (60) and light intensity
        /// (1.2) of the six.
        /// </summary>
        private static readonly ElementalVfxProfile Electric = new ElementalVfxProfile(
            "Lightning", Color.white, new Color(0.2f, 0.68f, 1f), new Color(0.12f, 0.18f, 0.86f),
            new Color(0.72f, 0.9f, 1f), new Color(0.35f, 0.64f, 1f), SecondaryStyle.Arcs,
            9.2f, 6f, 12.5f, 3.5f, 8f, 0.42f, 0.62f, 60f, 29f, 11f, 42f, 1.2f);

        private static readonly ElementalVfxProfile Decay = new ElementalVfxProfile(
            "Decay", new Color(0.88f, 1f, 0.42f), new Color(0.28f, 0.82f, 0.08f), new Color(0.06f, 0.19f, 0.025f),
            new Color(0.62f, 0.96f, 0.18f), new Color(0.27f, 0.72f, 0.08f), SecondaryStyle.ToxicMotes,
            6.4f, 3.8f, 4.4f, 8f, 18f, 0.32f, 0.78f, 42f, 27f, 24f, 26f, 0.8f);

        private static readonly ElementalVfxProfile Ethereal = new ElementalVfxProfile(
            "Ethereal", new Color(0.94f, 0.9f, 1f), new Color(0.55f, 0.24f, 1f), new Color(0.12f, 0.025f, 0.32f),
            new Color(0.72f, 0.46f, 1f), new Color(0.46f, 0.2f, 1f), SecondaryStyle.SpiritWisps,
            6.7f, 4f, 4.8f, 7f, 17f, 0.26f, 0.72f, 43f, 25f, 25f, 22f, 0.82f);

        /// <summary>
        /// This profile has the highest secondary rate (48), and its secondary speed is 11.2.
        /// </summary>
        private static readonly ElementalVfxProfile Physical = new ElementalVfxProfile(
            "Copper", new Color(1f, 0.98f, 0.82f), new Color(1f, 0.58f, 0.1f), new Color(0.4f, 0.09f, 0.015f),
            new Color(1f, 0.82f, 0.35f), new Color(1f, 0.56f, 0.12f), SecondaryStyle.MetalSparks,
            8.2f, 5.2f, 11.2f, 4f, 9f, 0.14f, 0.3f, 50f, 27f, 12f, 48f, 0.95f);
    }
}
