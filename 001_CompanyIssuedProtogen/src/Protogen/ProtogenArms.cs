using System.IO;
using System.Reflection;
using UnityEngine;

namespace CompanyIssuedProtogen.Protogen
{
    /// <summary>
    /// A second copy of the protogen body, baked down to one bone per finger, so
    /// first person hands keep the protogen's fingers instead of the civilian
    /// glove the asset bundle gives the viewmodel. Built once from
    /// protoarms.bin and shared by every player.
    /// </summary>
    internal static class ProtogenArms
    {
        // Skeleton and submesh order of protoarms.bin.
        private static readonly string[] BoneNames = new string[]
        {
            "Armature","Hips","Spine","Chest","Neck","Head","shoulder.L","upper_arm.L","forearm.L",
            "hand.L","Index01.L","Middle01.L","Middle01.L.001","Thumb01.L","shoulder.R",
            "upper_arm.R","forearm.R","hand.R","Index01.R","Middle01.R","Middle01.R.001",
            "Thumb01.R","thigh.L","shin.L","foot.L","toe.L","thigh.R","shin.R","foot.R","toe.R"
        };
        private const string MeshFile = "protoarms.bin";

        private static Mesh sharedMesh;

        /// <summary>
        /// True once the arm mesh was found and read. Until then FirstPerson keeps
        /// the old behaviour (hide the protogen hands, show the firstPerson
        /// employee arms) instead of flashing the mesh out every frame.
        /// </summary>
        public static bool Ready => sharedMesh;

        /// <summary>
        /// Builds a separately driven copy of the protogen body for first person
        /// hands. It gets its own rig of bones, positioned by a ProtogenArmDriver,
        /// and uses the body's materials and layer. Returns null if the mesh is
        /// missing or does not fit this body.
        /// </summary>
        public static SkinnedMeshRenderer CreateView(SkinnedMeshRenderer source)
        {
            // Without source bones there is no skeleton to check the file's bindposes against.
            if (!source || source.bones == null || source.bones.Length == 0)
            {
                return null;
            }
            Mesh mesh = GetOrCreateMesh();
            if (!mesh)
            {
                return null;
            }
            // Only bone counts are compared. A skeleton with the same count but a different order
            // would still pass.
            if (mesh.bindposes.Length != source.bones.Length)
            {
                // A body whose skeleton differs from the reference. Its weights
                // would point at the wrong bones, so keep the employee hands.
                Plugin.Logger.LogWarning("Protogen arm mesh does not match this body, so first person hands stay the employee mesh.");
                return null;
            }

            // Sync moves real bone transforms after animation (wiggly bones); a
            // mesh driven off the same transforms would show nothing.
            GameObject rig = new GameObject("ProtoFirstPersonArmRig");
            // false keeps a local identity pose, so the rig sits at the source's parent.
            rig.transform.SetParent(source.transform.parent, false);

            Transform[] bones = new Transform[mesh.bindposes.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // Bone i gets BoneNames[i]. Any bindposes beyond that list get "bone" plus the
                // index.
                GameObject bone = new GameObject(i < BoneNames.Length ? BoneNames[i] : "bone" + i);
                bone.transform.SetParent(rig.transform, false);
                bones[i] = bone.transform;
            }

            GameObject renderers = new GameObject("ProtoFirstPersonArms");
            renderers.transform.SetParent(rig.transform, false);
            // The same layer keeps the same camera culling as the body.
            renderers.layer = source.gameObject.layer;
            SkinnedMeshRenderer armsRenderer = renderers.AddComponent<SkinnedMeshRenderer>();
            armsRenderer.sharedMesh = mesh;
            armsRenderer.bones = bones;
            armsRenderer.rootBone = rig.transform;
            // The material objects are shared, so changes to the body's materials show on the arms
            // too.
            armsRenderer.sharedMaterials = source.sharedMaterials;
            // The bones live on a separate rig, so bounds are recomputed each frame rather than
            // trusted for culling.
            armsRenderer.updateWhenOffscreen = true;
            // Starts hidden. The caller decides when to show it.
            armsRenderer.enabled = false;
            renderers.AddComponent<ProtogenArmDriver>().viewBones = bones;
            return armsRenderer;
        }

        /// <summary>
        /// Positions the baked arms from the arms that are actually rendered, so
        /// the per-player pose is never duplicated or run on an off-screen model.
        /// </summary>
        public static void FollowViewmodel(Renderer armsRenderer, SkinnedMeshRenderer viewmodel)
        {
            if (!armsRenderer || !viewmodel)
            {
                return;
            }
            ProtogenArmDriver driver = armsRenderer.GetComponent<ProtogenArmDriver>();
            if (driver)
            {
                driver.Follow(viewmodel);
            }
        }

        private static Mesh GetOrCreateMesh()
        {
            // Only a successful read is cached. A missing or bad file is checked again on every
            // call.
            if (sharedMesh)
            {
                return sharedMesh;
            }
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), MeshFile);
            if (!File.Exists(path))
            {
                Plugin.Logger.LogWarning($"Missing {MeshFile}, so first person hands stay the employee mesh.");
                return null;
            }
            sharedMesh = ReadMesh(path);
            if (sharedMesh)
            {
                Plugin.Logger.LogInfo($"First person arms are using the edited protogen mesh ({sharedMesh.vertexCount} vertices).");
            }
            return sharedMesh;
        }

        private static Mesh ReadMesh(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The header value must match exactly before any counts are trusted.
                if (reader.ReadUInt32() != 0x4D524150)
                {
                    Plugin.Logger.LogWarning($"{MeshFile} is not an arm mesh.");
                    return null;
                }
                // Only format version 1 is read.
                if (reader.ReadInt32() != 1)
                {
                    Plugin.Logger.LogWarning($"{MeshFile} is an unsupported version.");
                    return null;
                }

                // A file shorter than these counts claim makes the reader throw
                // EndOfStreamException.
                int vertexCount = reader.ReadInt32();
                int submeshCount = reader.ReadInt32();
                int bindposeCount = reader.ReadInt32();
                // Each vertex takes 72 bytes across the blocks that follow: 12 position, 12
                // normal, 16 tangent, 8 UV, 24 weights.
                Vector3[] vertices = ReadVectors(reader, vertexCount);
                Vector3[] normals = ReadVectors(reader, vertexCount);
                Vector4[] tangents = ReadTangents(reader, vertexCount);
                Vector2[] uvs = ReadUvs(reader, vertexCount);
                BoneWeight[] weights = ReadWeights(reader, vertexCount);
                Matrix4x4[] bindposes = ReadBindposes(reader, bindposeCount);
                int[][] submeshes = new int[submeshCount][];
                for (int i = 0; i < submeshCount; i++)
                {
                    int length = reader.ReadInt32();
                    int[] triangles = new int[length];
                    for (int j = 0; j < length; j++)
                    {
                        triangles[j] = reader.ReadInt32();
                    }
                    submeshes[i] = triangles;
                }

                Mesh mesh = new Mesh();
                mesh.name = "ProtoFirstPersonArms";
                // Vertices are assigned first because Unity rejects other per-vertex arrays whose
                // length differs from the vertex count.
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.tangents = tangents;
                mesh.uv = uvs;
                mesh.boneWeights = weights;
                mesh.bindposes = bindposes;
                // subMeshCount must be set before SetTriangles, which rejects an index at or past
                // the count.
                mesh.subMeshCount = submeshCount;
                for (int i = 0; i < submeshCount; i++)
                {
                    mesh.SetTriangles(submeshes[i], i);
                }
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        private static Vector3[] ReadVectors(BinaryReader reader, int count)
        {
            Vector3[] values = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            return values;
        }

        private static Vector4[] ReadTangents(BinaryReader reader, int count)
        {
            Vector4[] values = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            return values;
        }

        private static Vector2[] ReadUvs(BinaryReader reader, int count)
        {
            Vector2[] values = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }
            return values;
        }

        private static BoneWeight[] ReadWeights(BinaryReader reader, int count)
        {
            // All four bone indices of every vertex come in one block, ahead of the weights block,
            // so the two are read in separate passes.
            int[] bones0 = new int[count];
            int[] bones1 = new int[count];
            int[] bones2 = new int[count];
            int[] bones3 = new int[count];
            for (int i = 0; i < count; i++)
            {
                // Indices are unsigned 16-bit, so at most 65536 bones can be addressed.
                bones0[i] = reader.ReadUInt16();
                bones1[i] = reader.ReadUInt16();
                bones2[i] = reader.ReadUInt16();
                bones3[i] = reader.ReadUInt16();
            }
            BoneWeight[] values = new BoneWeight[count];
            for (int i = 0; i < count; i++)
            {
                BoneWeight weight = new BoneWeight();
                weight.boneIndex0 = bones0[i];
                weight.boneIndex1 = bones1[i];
                weight.boneIndex2 = bones2[i];
                weight.boneIndex3 = bones3[i];
                weight.weight0 = reader.ReadSingle();
                weight.weight1 = reader.ReadSingle();
                weight.weight2 = reader.ReadSingle();
                weight.weight3 = reader.ReadSingle();
                values[i] = weight;
            }
            return values;
        }

        private static Matrix4x4[] ReadBindposes(BinaryReader reader, int count)
        {
            Matrix4x4[] values = new Matrix4x4[count];
            for (int i = 0; i < count; i++)
            {
                Matrix4x4 matrix = new Matrix4x4();
                // Sixteen floats per matrix, row by row, for 64 bytes per bindpose.
                matrix.m00 = reader.ReadSingle(); matrix.m01 = reader.ReadSingle(); matrix.m02 = reader.ReadSingle(); matrix.m03 = reader.ReadSingle();
                matrix.m10 = reader.ReadSingle(); matrix.m11 = reader.ReadSingle(); matrix.m12 = reader.ReadSingle(); matrix.m13 = reader.ReadSingle();
                matrix.m20 = reader.ReadSingle(); matrix.m21 = reader.ReadSingle(); matrix.m22 = reader.ReadSingle(); matrix.m23 = reader.ReadSingle();
                matrix.m30 = reader.ReadSingle(); matrix.m31 = reader.ReadSingle(); matrix.m32 = reader.ReadSingle(); matrix.m33 = reader.ReadSingle();
                values[i] = matrix;
            }
            return values;
        }
    }
}
