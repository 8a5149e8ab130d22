/*
 * Data holders for a village: an immutable house placement record, plus serializable classes for a
 * village layout (center, house lots, and residents with dialogue text) and for a list of models
 * with dimensions and mesh parts.
 */
using System;
using SideLoader.Model;
using UnityEngine;

namespace CodexSalaPretoTeste
{
    internal sealed class FendaHouse
    {
        internal readonly string Model;
        internal readonly float X, Z, Yaw, Scale;
        internal readonly bool Ruined;
        /// <summary>
        /// Every field is readonly and set once here, so a house can't change after construction.
        /// </summary>
        internal FendaHouse(string model, float x, float z, float yaw,
            float scale, bool ruined)
        {
            Model = model; X = x; Z = z; Yaw = yaw; Scale = scale; Ruined = ruined;
        }
    }

    [Serializable]
    internal sealed class VillageHouseLot
    {
        public string model;
        public float x, z, yaw, scale;
    }

    [Serializable]
    internal sealed class VillageResident
    {
        public string uid, name, greeting, topic, answer,
            personal, story;
        public float x, z, yaw;
    }

    [Serializable]
    internal sealed class VillageLayout
    {
        /// <summary>
        /// World-space center; SettlementSurfaceStyle subtracts it and treats each house's x and z
        /// as an offset from it.
        /// </summary>
        public float centerX, centerZ;
        public VillageHouseLot[] houses;
        public VillageResident[] residents;
    }

    [Serializable]
    internal sealed class VillageModelPart
    {
        public string mesh, diffuse, normal;
        public int triangles;
    }

    [Serializable]
    internal sealed class VillageModel
    {
        public string name;
        public float width, depth, height;
        public VillageModelPart[] parts;
    }

    [Serializable]
    internal sealed class VillageModelList
    {
        public VillageModel[] models;
    }
}
