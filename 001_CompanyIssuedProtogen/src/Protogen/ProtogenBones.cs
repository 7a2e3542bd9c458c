/*
 * Binds a protogen model to a player skeleton through BoneMimicHandler bone pairs. AttachBones
 * finds the player's "metarig", makes sure a SimpleIKHandler exists, and pairs bones by name.
 * AttachTempBones does the same pairing against a given target, such as a dead body.
 * AttachToTarget resets the pairs, builds name references for both hierarchies, pairs the two
 * roots and then a fixed table of protogen-to-rig names. UpdateIKTargets points the IK handler at
 * the target hands and feet, so it must come after the pairing.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace CompanyIssuedProtogen.Protogen 
{
    internal static class ProtogenBones
    {
        /// <summary>
        /// Each call adds a new BoneMimicHandler, which is returned even when no metarig exists; in
        /// that case it has no pairs.
        /// </summary>
        public static BoneMimicHandler AttachBones(ProtogenHandler protogen)
        {
            Transform target = FindMetarig(protogen.player);

            GameObject protogenObject = protogen.gameObject;
            // The IK handler is there even when no metarig is found, so UpdateIKTargets still
            // finds it. Only a missing one is added, so handlers never stack on one object.
            if (!protogenObject.GetComponent<SimpleIKHandler>()) protogenObject.AddComponent<SimpleIKHandler>();
            BoneMimicHandler bones = protogenObject.AddComponent<BoneMimicHandler>();

            if (!target)
            {
                Plugin.Logger.LogError("Could not find the player metarig. The protogen will not follow the body.");
                return bones;
            }

            AttachToTarget(bones, protogen.transform, target);
            return bones;
        }

        private static Transform FindMetarig(PlayerControllerB player)
        {
            if (!player) return null;

            // Transform.Find with a plain name looks only at direct children of the LODGroup's
            // object. The fallback searches every descendant, inactive ones included, and returns
            // the first match.
            var lodGroup = player.GetComponentInChildren<LODGroup>();
            if (lodGroup)
            {
                Transform metarig = lodGroup.transform.Find("metarig");
                if (metarig) return metarig;
            }

            foreach (Transform transform in player.GetComponentsInChildren<Transform>(true))
                if (transform.name == "metarig") return transform;
            return null;
        }

        /// <summary>
        /// Unlike AttachBones, this adds no IK handler.
        /// </summary>
        public static BoneMimicHandler AttachTempBones(ProtogenHandler protogen, Transform target)
        {
            BoneMimicHandler bones = protogen.gameObject.AddComponent<BoneMimicHandler>();

            AttachToTarget(bones, protogen.transform, target);
            return bones;
        }

        private static void AttachToTarget(BoneMimicHandler bones, Transform original, Transform target)
        {
            // Both references are built before any pairing, and the spine check below reads the
            // target reference.
            bones.ResetBonePairs();
            bones.BuildOriginalReference(original);
            bones.BuildTargetReference(target);

            bones.PairBones(original, target, true, true);

            // Rigs without a "spine" bone pair the protogen Spine with "spine.001" instead.
            if (!bones.GetTargetBone("spine")) bones.PairBones("Spine", "spine.001", true, true);
            else bones.PairBones("Spine", "spine", true, true);
            bones.PairBones("Chest", "spine.003", true, false);
            bones.PairBones("Neck", "spine.004", true, false);
            bones.PairBones("Head", "spine.004_end", true, false);

            // These arm names are the same pairs that ProtogenArmDriver.ViewmodelBone uses for the
            // first-person arms.
            bones.PairBones("shoulder.L", "shoulder.L", true, false);
            bones.PairBones("upper_arm.L", "arm.L_upper", true, false);
            bones.PairBones("forearm.L", "arm.L_lower", true, false);
            bones.PairBones("hand.L", "hand.L", true, false);
            bones.PairBones("Index01.L", "finger2.L", true, false);
            bones.PairBones("Middle01.L", "finger3.L", true, false);
            bones.PairBones("Middle01.L.001", "finger3.L.001", true, false);
            bones.PairBones("Thumb01.L", "finger1.L", true, false);

            bones.PairBones("shoulder.R", "shoulder.R", true, false);
            bones.PairBones("upper_arm.R", "arm.R_upper", true, false);
            bones.PairBones("forearm.R", "arm.R_lower", true, false);
            bones.PairBones("hand.R", "hand.R", true, false);
            bones.PairBones("Index01.R", "finger2.R", true, false);
            bones.PairBones("Middle01.R", "finger3.R", true, false);
            bones.PairBones("Middle01.R.001", "finger3.R.001", true, false);
            bones.PairBones("Thumb01.R", "finger1.R", true, false);

            // Leg bones have the same names on both skeletons.
            bones.PairBones("thigh.L", "thigh.L", true, true);
            bones.PairBones("shin.L", "shin.L", true, false);
            bones.PairBones("foot.L", "foot.L", true, true);
            bones.PairBones("toe.L", "toe.L", true, false);

            bones.PairBones("thigh.R", "thigh.R", true, true);
            bones.PairBones("shin.R", "shin.R", true, false);
            bones.PairBones("foot.R", "foot.R", true, true);
            bones.PairBones("toe.R", "toe.R", true, false);
        }

        public static void AttachWigglyBones(Transform original)
        {
            // The component is added only when none is present, so repeated calls don't stack.
            if (!original.GetComponent<WigglyBones>()) original.gameObject.AddComponent<WigglyBones>();
        }

        public static void UpdateIKTargets(Transform original, BoneMimicHandler bones)
        {
            SimpleIKHandler handler = original.GetComponent<SimpleIKHandler>();
            // Nothing happens if the object has no IK handler or the bone handler is gone.
            if (handler && bones)
            {
                handler.SetLeftHand(bones.GetTargetBone("hand.L"));
                handler.SetRightHand(bones.GetTargetBone("hand.R"));
                handler.SetLeftFoot(bones.GetTargetBone("foot.L"));
                handler.SetRightFoot(bones.GetTargetBone("foot.R"));
            }
        }
    }
}
