using UnityEngine;

namespace CompanyIssuedProtogen
{
    /// <summary>
    /// Two-bone IK for the hands and feet. Runs after BoneMimicHandler has copied the pose, so the
    /// limbs of a body with other proportions still reach the rig's hands and feet.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class SimpleIKHandler : MonoBehaviour
    {
        private Transform leftHand;
        private Transform rightHand;
        private Transform leftFoot;
        private Transform rightFoot;

        public void SetLeftHand(Transform target) => leftHand = target;
        public void SetRightHand(Transform target) => rightHand = target;
        public void SetLeftFoot(Transform target) => leftFoot = target;
        public void SetRightFoot(Transform target) => rightFoot = target;

        private void LateUpdate()
        {
            Solve("upper_arm.L", "forearm.L", "hand.L", leftHand);
            Solve("upper_arm.R", "forearm.R", "hand.R", rightHand);
            Solve("thigh.L", "shin.L", "foot.L", leftFoot);
            Solve("thigh.R", "shin.R", "foot.R", rightFoot);
        }

        private void Solve(string upperName, string middleName, string endName, Transform target)
        {
            Transform upper = FindBone(upperName);
            Transform middle = FindBone(middleName);
            Transform end = FindBone(endName);
            // A limb with no target or missing bones keeps the pose it was given.
            if (!target || !upper || !middle || !end) return;

            Vector3 root = upper.position;
            float upperLength = Vector3.Distance(root, middle.position);
            float lowerLength = Vector3.Distance(middle.position, end.position);
            if (upperLength < 1e-5f || lowerLength < 1e-5f) return;

            // Out of reach the limb straightens; the turn of the upper bone below then points it
            // at the target.
            float reach = Mathf.Clamp(Vector3.Distance(root, target.position), Mathf.Abs(upperLength - lowerLength), upperLength + lowerLength);
            // Law of cosines: the bend the middle joint needs for the end to lie at that reach.
            float wanted = Mathf.Acos(Mathf.Clamp((upperLength * upperLength + lowerLength * lowerLength - reach * reach) / (2 * upperLength * lowerLength), -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 toRoot = root - middle.position;
            Vector3 toEnd = end.position - middle.position;
            float current = Vector3.Angle(toRoot, toEnd);
            Vector3 axis = Vector3.Cross(toRoot, toEnd);
            // A straight limb has no bend plane of its own; bend it towards the target instead.
            if (axis.magnitude < 1e-6f) axis = Vector3.Cross(toRoot, target.position - root);
            if (axis.magnitude < 1e-6f) axis = Vector3.Cross(toRoot, Vector3.right);
            if (axis.magnitude < 1e-6f) axis = Vector3.Cross(toRoot, Vector3.up);
            middle.rotation = Quaternion.AngleAxis(wanted - current, axis) * middle.rotation;

            upper.rotation = Quaternion.FromToRotation(end.position - root, target.position - root) * upper.rotation;
            end.rotation = target.rotation;
        }

        private Transform FindBone(string boneName)
        {
            foreach (Transform bone in GetComponentsInChildren<Transform>(true))
                if (bone.name == boneName) return bone;
            return null;
        }
    }
}
