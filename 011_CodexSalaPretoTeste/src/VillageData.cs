/*
 * Loads two JSON files through LayoutJson.Read and validates every entry before returning,
 * throwing InvalidDataException at the first bad value instead of returning partial data.
 * ReadLayout checks the village centre, each house lot and each resident. ReadModels checks each
 * model and each of its parts. The private helpers reject NaN and infinite floats, non-positive
 * sizes, and asset names that carry a directory.
 */
using System.IO;

namespace CodexSalaPretoTeste
{
	internal static class VillageData
	{
		internal static VillageLayout ReadLayout(string path)
		{
			VillageLayout l = LayoutJson.Read<VillageLayout>(path);
			if (l.houses == null || l.houses.Length == 0 || l.residents == null || l.residents.Length == 0 || !Finite(l.centerX) || !Finite(l.centerZ))
			{
				throw new InvalidDataException("VillageLayout.json sem casas/moradores ou centro invalido.");
			}
			foreach (VillageHouseLot house in l.houses)
			{
				// Scale must lie in (0, 5]: 5 passes, while 0 or 5.01 throws.
				if (house == null || string.IsNullOrWhiteSpace(house.model) || !Finite(house.x) || !Finite(house.z) || !Finite(house.yaw) || !Finite(house.scale) || house.scale <= 0f || house.scale > 5f)
				{
					throw new InvalidDataException("Lote de casa invalido em VillageLayout.json.");
				}
			}
			System.Collections.Generic.HashSet<string> uids = new System.Collections.Generic.HashSet<string>();
			foreach (VillageResident r in l.residents)
			{
				// uids.Add returns false for a uid already seen, so a second resident with the
				// same uid throws.
				if (r == null || string.IsNullOrWhiteSpace(r.uid) || !uids.Add(r.uid) ||
					string.IsNullOrWhiteSpace(r.name) || string.IsNullOrWhiteSpace(r.greeting) || string.IsNullOrWhiteSpace(r.topic) || string.IsNullOrWhiteSpace(r.answer) || string.IsNullOrWhiteSpace(r.personal) || string.IsNullOrWhiteSpace(r.story) ||
					!Finite(r.x) || !Finite(r.z) || !Finite(r.yaw))
				{
					throw new InvalidDataException("Morador/dialogo invalido em VillageLayout.json.");
				}
			}
			return l;
		}

		internal static VillageModelList ReadModels(string path)
		{
			VillageModelList m = LayoutJson.Read<VillageModelList>(path);
			if (m.models == null || m.models.Length == 0)
			{
				throw new InvalidDataException("models.json sem modelos.");
			}
			// names only has to be unique within this file.
			System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>();
			// meshes is shared by all models, so two parts anywhere in the file that name the same
			// mesh file are rejected.
			System.Collections.Generic.HashSet<string> meshes = new System.Collections.Generic.HashSet<string>();
			foreach (VillageModel model in m.models)
			{
				if (model == null || string.IsNullOrWhiteSpace(model.name) || !names.Add(model.name) ||
					!Positive(model.width) || !Positive(model.depth) || !Positive(model.height) || model.parts == null || model.parts.Length == 0)
				{
					throw new InvalidDataException("Modelo invalido em models.json.");
				}
				foreach (VillageModelPart part in model.parts)
				{
					// normal is optional: null or empty skips its check, but a whitespace-only
					// normal reaches AssetName and throws.
					if (part == null || !AssetName(part.mesh) || !meshes.Add(part.mesh) || !AssetName(part.diffuse) || (!string.IsNullOrEmpty(part.normal) && !AssetName(part.normal)) || part.triangles <= 0)
					{
						throw new InvalidDataException("Parte de modelo invalida em models.json.");
					}
				}
			}
			return m;
		}

		/// <summary>
		/// Both NaN and positive or negative infinity count as invalid.
		/// </summary>
		private static bool Finite(float value)
		{
			return !float.IsNaN(value) && !float.IsInfinity(value);
		}

		private static bool Positive(float value)
		{
			return Finite(value) && value > 0f;
		}

		private static bool AssetName(string value)
		{
			// GetFileName strips any directory part, so "tex/a.png" becomes "a.png", no longer
			// matches, and is rejected; "." and ".." are excluded separately because they come
			// back unchanged.
			return !string.IsNullOrWhiteSpace(value) && Path.GetFileName(value) == value && value != "." && value != "..";
		}
	}
}
