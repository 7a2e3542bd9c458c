/*
 * Copies the pose of the game's first-person viewmodel skeleton onto this object's arm bones every
 * frame. Follow stores the viewmodel renderer and clears the cached bone mapping. The next
 * LateUpdate rebuilds that mapping by turning each view bone's name into a viewmodel bone name
 * through ViewmodelBone. After that, each frame copies world position, rotation and scale from
 * every mapped source bone onto its view bone.
 */
using UnityEngine;

namespace CompanyIssuedProtogen.Protogen
{
    /// <summary>
    /// The high order value makes this LateUpdate run after components with lower values, so the
    /// copied poses are the latest written this frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    internal class ProtogenArmDriver : MonoBehaviour
    {
        public Transform[] viewBones;

        private SkinnedMeshRenderer viewmodel;
        private Transform[] sources;

        public void Follow(SkinnedMeshRenderer viewmodel)
        {
            this.viewmodel = viewmodel;
            // A null map makes the next LateUpdate run BuildMap against the new viewmodel.
            sources = null;
        }

        private void LateUpdate()
        {
            if (!viewmodel || viewBones == null || viewBones.Length == 0) return;
            if (sources == null) BuildMap();
            // BuildMap leaves sources null when the viewmodel has no bones or no arm.L_upper, so
            // it retries on every frame until it succeeds.
            if (sources == null) return;

            // Assigning lossyScale to localScale below only reproduces the source's world scale
            // when the parent adds no scale of its own, hence the reset.
            Transform viewparent = viewBones[0].parent;
            if (viewparent)
            {
                viewparent.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                viewparent.localScale = Vector3.one;
            }
            for (int i = 0; i < viewBones.Length; i++)
            {
                Transform viewBone = viewBones[i];
                Transform source = sources[i];
                if (viewBone && source)
                {
                    viewBone.SetPositionAndRotation(source.position, source.rotation);
                    viewBone.localScale = source.lossyScale;
                }
            }
        }

        private void BuildMap()
        {
            Transform[] bones = viewmodel.bones;
            if (bones == null || bones.Length == 0) return;

            var map = new System.Collections.Generic.Dictionary<string, Transform>();
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                // When two bones share a name, the first one found wins.
                if (bone && !map.ContainsKey(bone.name)) map.Add(bone.name, bone);
            }

            // spine stays null if spine.003 is absent; view bones that fall back to it then get a
            // null source and are skipped in LateUpdate.
            map.TryGetValue("spine.003", out Transform spine);
            if (!map.TryGetValue("arm.L_upper", out Transform upper))
            {
                Plugin.Logger.LogWarning("Could not find the employee viewmodel arms.");
                return;
            }

            Transform[] resolved = new Transform[viewBones.Length];
            for (int i = 0; i < viewBones.Length; i++)
            {
                Transform viewBone = viewBones[i];
                string sourceName = viewBone ? ViewmodelBone(viewBone.name) : null;
                Transform source = null;
                if (sourceName != null) map.TryGetValue(sourceName, out source);
                // For example "upper_arm.L" resolves to "arm.L_upper", while a view bone whose
                // mapped name is missing follows spine.003.
                resolved[i] = source ? source : spine;
            }

            sources = resolved;
            Plugin.Logger.LogInfo("First person arms are following the employee viewmodel.");
        }

        /// <summary>
        /// Shoulders and hands share their names on both skeletons, and any other name, such as
        /// "Head", maps to "spine.003".
        /// </summary>
        private static string ViewmodelBone(string name)
        {
            switch (name)
            {
                case "upper_arm.L": return "arm.L_upper";
                case "forearm.L": return "arm.L_lower";
                case "Index01.L": return "finger2.L";
                case "Middle01.L": return "finger3.L";
                case "Middle01.L.001": return "finger3.L.001";
                case "Thumb01.L": return "finger1.L";

                case "upper_arm.R": return "arm.R_upper";
                case "forearm.R": return "arm.R_lower";
                case "Index01.R": return "finger2.R";
                case "Middle01.R": return "finger3.R";
                case "Middle01.R.001": return "finger3.R.001";
                case "Thumb01.R": return "finger1.R";

                case "shoulder.L":
                case "shoulder.R":
                case "hand.L":
                case "hand.R": return name;
            }
            return "spine.003";
        }
    }
}
