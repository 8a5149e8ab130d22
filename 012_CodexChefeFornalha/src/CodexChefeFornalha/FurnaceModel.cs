/*
 * Reads a binary rig file into arrays for bones, a skinned mesh and animation clips, and rejects
 * any file whose counts, references or values fall outside fixed limits. It can then pose and skin
 * that mesh on request. Load parses the file in a fixed order: signature, three counts, bones,
 * vertices with their weights, triangle indices and clips. It then checks that no bytes follow the
 * last clip and that the six named clips exist. WorldMatrices turns one pose into per-bone world
 * matrices, and Skin combines those with inverse bind matrices to write deformed positions and
 * normals into arrays the caller supplies.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace CodexChefeFornalha
{
    public sealed class FurnaceModel
    {
        /// <summary>
        /// Keyed by clip name. Load rejects a second clip with the same name, so each key is filled
        /// once.
        /// </summary>
        public Dictionary<string, RigClip> Clips = new Dictionary<string, RigClip>();
        public string[] Names;
        /// <summary>
        /// Each entry is -1 for a root or the index of an earlier bone, which lets WorldMatrices
        /// resolve every parent in one forward pass.
        /// </summary>
        public int[] Parents;
        /// <summary>
        /// Holds three vertex indices per triangle, and each index is below Vertices.Length.
        /// </summary>
        public int[] Triangles;
        public RigPose[] Rest;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Vector2[] UV;
        /// <summary>
        /// Indices[i] and Weights[i] are parallel arrays of 1 to 64 entries for vertex i. Each bone
        /// index lies within Names, and the weights are positive and sum to 1 within 0.0001.
        /// </summary>
        public int[][] Indices;
        public float[][] Weights;

        public static FurnaceModel Load(string path)
        {
            var model = new FurnaceModel();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                // ReadBytes returns fewer than 8 bytes at end of stream, and the shorter string
                // then fails the comparison.
                string signature = Encoding.ASCII.GetString(reader.ReadBytes(8));
                if (signature != "CFURN001")
                    throw new InvalidDataException("Wrong external rig signature");

                // Each count is checked before any array is sized from it, so a file can request
                // at most 256 bones, 50000 vertices and 300000 indices.
                int boneCount = Count(reader, 1, 256);
                int vertexCount = Count(reader, 3, 50000);
                int indexCount = Count(reader, 3, 300000);
                // For example, 300 indices pass as 100 triangles, while 301 are rejected.
                if (indexCount % 3 != 0)
                    throw new InvalidDataException("Invalid triangle count");

                model.Names = new string[boneCount];
                model.Parents = new int[boneCount];
                model.Rest = new RigPose[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    model.Names[i] = Text(reader);
                    int parent = reader.ReadInt32();
                    // Bone 0 can only be a root, and bone 3 may name parents 0 to 2, so the
                    // hierarchy can contain no cycles.
                    if (parent < -1 || parent >= i) throw new InvalidDataException("Bone parent order");
                    model.Parents[i] = parent;
                    model.Rest[i] = Pose(reader);
                }

                model.Vertices = new Vector3[vertexCount];
                model.Normals = new Vector3[vertexCount];
                model.UV = new Vector2[vertexCount];
                model.Indices = new int[vertexCount][];
                model.Weights = new float[vertexCount][];
                for (int i = 0; i < vertexCount; i++)
                {
                    model.Vertices[i] = Vector(reader);
                    model.Normals[i] = Vector(reader);
                    model.UV[i] = new Vector2(Number(reader), Number(reader));
                    // The count is stored in a single byte, which could encode up to 255, so the
                    // check keeps it within 1 to 64.
                    int influences = reader.ReadByte();
                    if (influences < 1 || influences > 64) throw new InvalidDataException("Invalid skin weights");
                    model.Indices[i] = new int[influences];
                    model.Weights[i] = new float[influences];
                    float sum = 0f;
                    for (int j = 0; j < influences; j++)
                    {
                        int index = reader.ReadInt32();
                        float weight = Number(reader);
                        if (index < 0 || index >= boneCount || weight <= 0f) throw new InvalidDataException("Invalid bone influence");
                        model.Indices[i][j] = index;
                        model.Weights[i][j] = weight;
                        sum += weight;
                    }
                    // Weights 0.5, 0.3 and 0.2 sum to 1 and pass, while 0.5 and 0.4 leave a gap of
                    // 0.1 and fail.
                    if (Mathf.Abs(sum - 1f) > 0.0001f) throw new InvalidDataException("Skin weights not normalized");
                }

                model.Triangles = new int[indexCount];
                for (int i = 0; i < indexCount; i++)
                {
                    int vertex = reader.ReadInt32();
                    if (vertex < 0 || vertex >= vertexCount) throw new InvalidDataException("Invalid triangle index");
                    model.Triangles[i] = vertex;
                }

                int clipCount = Count(reader, 1, 32);
                for (int i = 0; i < clipCount; i++)
                {
                    string name = Text(reader);
                    float duration = Number(reader);
                    bool loop = reader.ReadBoolean();
                    // Every clip needs at least two frames, and each frame stores one pose per
                    // bone in bone order.
                    int frameCount = Count(reader, 2, 2000);
                    // Duration must lie in (0, 120] seconds. A repeated name is rejected instead
                    // of overwriting the earlier clip.
                    if (duration <= 0f || duration > 120f || model.Clips.ContainsKey(name)) throw new InvalidDataException("Invalid animation clip");
                    RigClip clip = new RigClip { Name = name, Duration = duration, Loop = loop, Frames = new RigPose[frameCount][] };
                    for (int frame = 0; frame < frameCount; frame++)
                    {
                        clip.Frames[frame] = new RigPose[boneCount];
                        for (int bone = 0; bone < boneCount; bone++) clip.Frames[frame][bone] = Pose(reader);
                    }
                    model.Clips.Add(name, clip);
                }

                // Any byte left after the last clip makes the file invalid, so the declared counts
                // must account for the whole file.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected rig trailing data");
                // These names are checked only after parsing. A file may carry other clips as long
                // as these six are present.
                string[] required = { "Idle", "Walk", "Right", "Left", "Hurt", "Death" };
                for (int i = 0; i < required.Length; i++) if (!model.Clips.ContainsKey(required[i])) throw new InvalidDataException("Missing clip:" + required[i]);
            }
            return model;
        }

        /// <summary>
        /// Reads a signed 32-bit count and throws unless it lies in the inclusive range min to max.
        /// </summary>
        private static int Count(BinaryReader reader, int min, int max)
        {
            int value = reader.ReadInt32();
            if (value < min || value > max) throw new InvalidDataException("Rig count out of bounds");
            return value;
        }

        /// <summary>
        /// The unsigned 16-bit prefix is a byte count, not a character count. Names of 1 to 200
        /// bytes are decoded as UTF-8, and a short read throws instead of returning a truncated
        /// name.
        /// </summary>
        private static string Text(BinaryReader reader)
        {
            int size = reader.ReadUInt16();
            if (size < 1 || size > 200) throw new InvalidDataException("Rig name out of bounds");
            byte[] bytes = reader.ReadBytes(size);
            if (bytes.Length != size) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Every float in the file is read through here, so a NaN or infinity anywhere aborts the
        /// load.
        /// </summary>
        private static float Number(BinaryReader reader)
        {
            float value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Nonfinite rig data");
            return value;
        }

        private static Vector3 Vector(BinaryReader reader)
        {
            return new Vector3(Number(reader), Number(reader), Number(reader));
        }

        /// <summary>
        /// Reads ten floats: position, then the rotation in x, y, z, w order, then scale.
        /// </summary>
        private static RigPose Pose(BinaryReader reader)
        {
            RigPose pose = new RigPose { Position = Vector(reader), Rotation = new Quaternion(Number(reader), Number(reader), Number(reader), Number(reader)), Scale = Vector(reader) };
            // The quaternion's dot with itself is its squared length, so only near-unit rotations
            // are accepted. For example, (0, 0, 0, 1) gives 1 and passes, while (0, 0, 0, 0.9)
            // gives 0.81 and fails. Scale must also be positive on every axis.
            float length = Quaternion.Dot(pose.Rotation, pose.Rotation);
            if (pose.Scale.x <= 0f || pose.Scale.y <= 0f || pose.Scale.z <= 0f || length < 0.99f || length > 1.01f) throw new InvalidDataException("Invalid bone transform");
            return pose;
        }

        /// <summary>
        /// Each parent index is lower than its child's, so destination[Parents[bone]] is already
        /// filled when the loop reaches that bone. The pose and destination arrays must follow bone
        /// order and hold at least pose.Length entries.
        /// </summary>
        public void WorldMatrices(RigPose[] pose, Matrix4x4[] destination)
        {
            for (int bone = 0; bone < pose.Length; bone++)
                destination[bone] = Parents[bone] < 0 ? pose[bone].Matrix : destination[Parents[bone]] * pose[bone].Matrix;
        }

        /// <summary>
        /// Allocates a scratch array of world.Length matrices on each call. The other overload lets
        /// the caller reuse one.
        /// </summary>
        public void Skin(Matrix4x4[] world, Matrix4x4[] inverseBind, Vector3[] points, Vector3[] normals)
        {
            Matrix4x4[] matrices = new Matrix4x4[world.Length];
            Skin(world, inverseBind, matrices, points, normals);
        }

        public void Skin(Matrix4x4[] world, Matrix4x4[] inverseBind, Matrix4x4[] matrices, Vector3[] points, Vector3[] normals)
        {
            // World matrix times inverse bind matrix moves a bind-space vertex to where that posed
            // bone carries it.
            for (int bone = 0; bone < world.Length; bone++) matrices[bone] = world[bone] * inverseBind[bone];
            for (int vertex = 0; vertex < Vertices.Length; vertex++)
            {
                Vector3 point = Vector3.zero;
                Vector3 normal = Vector3.zero;
                // This is a linear blend. Each influence transforms the rest position as a point
                // and the normal as a direction, then scales the result by its weight. Because the
                // weights sum to 1, the blended position is a weighted average.
                for (int j = 0; j < Indices[vertex].Length; j++)
                {
                    int bone = Indices[vertex][j]; Matrix4x4 matrix = matrices[bone]; float weight = Weights[vertex][j];
                    point += matrix.MultiplyPoint3x4(Vertices[vertex]) * weight;
                    normal += matrix.MultiplyVector(Normals[vertex]) * weight;
                }
                // A weighted sum of unit normals is usually shorter than one, so it is
                // renormalized. The points and normals arrays must hold at least Vertices.Length
                // entries.
                points[vertex] = point; normals[vertex] = normal.normalized;
            }
        }
    }
}
