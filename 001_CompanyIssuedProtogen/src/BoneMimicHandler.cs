using System;
using System.Collections.Generic;
using UnityEngine;

namespace CompanyIssuedProtogen
{
    /// <summary>
    /// Single handler that maps bones to another. Primarily used to move bones on the first person model to match the protogen visor.
    /// </summary>
    internal class BoneMimicHandler : MonoBehaviour
    {
        /// <summary>
        /// Struct for storing the original bone and the target bone so that the position/rotation can be applied each frame.
        /// Supports offsets for positions and rotations too.
        /// </summary>
        private struct BonePair
        {
            public Transform original;      // Bone to be moved
            public Transform target;        // Bone to be moved to
            public bool rotation;           // Rotation is moved
            public bool position;           // Position is moved
            public Vector3 offset;          // Positional offset
            public Vector3 rotation_offset; // Rotational offset

            public BonePair(Transform original, Transform target, bool rotation = false, bool position = false)
            {
                this.original = target;
                this.target = target;
                this.rotation = rotation;
                this.position = position;
                offset = Vector3.zero;
                rotation_offset = Vector3.zero;
            }
        }

        /// <summary>
        /// Stays null until BuildOriginalReference runs. Lookups return null until then.
        /// </summary>
        private Dictionary<string, Transform> original_reference; // Bone name to bone lookup for original bones, each original bone may have a string name.
        private Dictionary<string, Transform> target_reference;   // Bone name to bone lookup for target bones, each target bone should have a string name.
        private List<BonePair> bonePairs = new List<BonePair>();  // List of bone pairs to sync. 
        /// <summary>
        /// Both Build methods must have run first, because both dictionaries start out null.
        /// </summary>
        public void ClearReferences()
        {
            original_reference.Clear();
            target_reference.Clear();
        }
        /// <summary>
        /// Map the name to bone for original bones.
        /// </summary>
        public void BuildOriginalReference(Transform target)
        {
            original_reference = BuildReference(target);
        }
        /// <summary>
        /// Map the name to bone for target bones.
        /// </summary>
        public void BuildTargetReference(Transform target)
        {
            target_reference = BuildReference(target);
        }

        private Dictionary<string, Transform> BuildReference(Transform target)
        {
            var lookup = new Dictionary<string, Transform>();

            // Passing true includes inactive children and the root itself. When two bones share a
            // name, the first one found wins.
            foreach (Transform t in target.GetComponentsInChildren<Transform>(true))
            {
                if (!lookup.ContainsKey(t.name))
                {
                    lookup.Add(t.name, t);
                }
            }
            return lookup;
        }

        /// <summary>
        /// Set up the list of bones to pair
        /// </summary>
        public void ResetBonePairs()
        {
            // Only the pairs are dropped. The name lookups stay, so pairs can be rebuilt by name.
            bonePairs.Clear();
        }
        // These are convenience methods for pairing bones together.

        /// <summary>
        /// Get the original bone from a bone name.
        /// </summary>
        public Transform GetOriginalBone(string name)
        {
            // Null means the name is unknown or the lookup was never built. PairBones then adds
            // nothing.
            Transform bone = null;
            if (original_reference != null)
            {
                original_reference.TryGetValue(name, out bone);
            }
            return bone;
        }
        /// <summary>
        /// Get the target bone from a bone name.
        /// </summary>
        public Transform GetTargetBone(string name)
        {
            Transform bone = null;
            if (target_reference != null)
            {
                target_reference.TryGetValue(name, out bone);
            }
            return bone;
        }

        /// <summary>
        /// Pair target bones together.
        /// </summary>
        public void PairBones(string original,string target, bool rotation = true, bool position = true)
        {
            // A pair that syncs neither rotation nor position would never do anything, so none is
            // added.
            if (!rotation && !position) { return; }
            PairBones(GetOriginalBone(original), GetTargetBone(target), rotation, position);
        }
        /// <summary>
        /// Pair target bones together.
        /// </summary>
        public void PairBones(string original, string target, Vector3 offset, Vector3 rotation_offset, bool rotation = true, bool position = true)
        {
            if (!rotation && !position) { return; }
            PairBones(GetOriginalBone(original), GetTargetBone(target), offset, rotation_offset, rotation, position);
        }

        /// <summary>
        /// Pair target bones together.
        /// </summary>
        public void PairBones(Transform original, string target, bool rotation = true, bool position = true)
        {
            if (!rotation && !position) { return; }
            PairBones(original, GetTargetBone(target), rotation, position);
        }
        /// <summary>
        /// Pair target bones together.
        /// </summary>
        public void PairBones(Transform original, string target, Vector3 offset, Vector3 rotation_offset, bool rotation = true, bool position = true)
        {
            if (!rotation && !position) { return; }
            PairBones(original, GetTargetBone(target), offset, rotation_offset, rotation, position);
        }
        /// <summary>
        /// Pair target bones together.
        /// </summary>
        public void PairBones(string original, Transform target, bool rotation = true, bool position = true)
        {
            if (!rotation && !position) { return; }
            PairBones(GetOriginalBone(original), target, rotation, position);
        }
        /// <summary>
        /// Pair target bones together.
        /// </summary>
        public void PairBones(string original, Transform target, Vector3 offset, Vector3 rotation_offset, bool rotation = true, bool position = true)
        {
            if (!rotation && !position) { return; }
            PairBones(GetOriginalBone(original), target, offset, rotation_offset, rotation, position);
        }
        /// <summary>
        /// Pair target bones together.
        /// </summary>
        public void PairBones(Transform original, Transform target, bool rotation = true, bool position = true)
        {
            // A missing or destroyed bone is skipped without notice, so a mistyped name adds no
            // pair.
            if (original && target && (rotation || position))
            {
                bonePairs.Add(SetUpBonePair(original, target, rotation, position));
            }
        }
        /// <summary>
        /// Pair target bones together.
        /// </summary>
        public void PairBones(Transform original, Transform target, Vector3 offset, Vector3 rotation_offset, bool rotation = true, bool position = true)
        {
            if (original && target && (rotation || position))
            {
                bonePairs.Add(SetUpBonePair(original, target, offset, rotation_offset, rotation, position));
            }
        }

        private BonePair SetUpBonePair(Transform original, Transform target, bool rotation = true, bool position = true)
        {
            // Offsets keep the struct's zero default here.
            BonePair bonepair = new BonePair()
            {
                original = original,
                target = target,
                rotation = rotation,
                position = position,
            };

            return bonepair;

        }
        private BonePair SetUpBonePair(Transform original, Transform target, Vector3 offset, Vector3 rotation_offset, bool rotation = true, bool position = true)
        {
            BonePair bonepair = new BonePair()
            {
                original = original,
                target = target,
                rotation = rotation,
                position = position,
            };
            // An offset is kept only for a channel that is synced, so the other channel stays
            // zero.
            if (rotation)
            {
                bonepair.rotation_offset = rotation_offset;
            }
            if (position)
            {
                bonepair.offset = offset;
            }
            return bonepair;
        }
        private void SyncBones()
        {
            foreach (BonePair pair in bonePairs)
            {
                // Destroyed transforms test false, so their pairs are skipped but stay in the list
                // until ResetBonePairs.
                if (pair.original && pair.target)
                {
                    if (pair.rotation)
                    {
                        // World Euler angles are added per axis, e.g. target (0, 90, 0) plus
                        // offset (0, 0, 10) gives (0, 90, 10). The position offset below is in
                        // world units, not along the target's axes.
                        pair.original.eulerAngles = pair.target.eulerAngles + pair.rotation_offset;
                    }
                    if (pair.position)
                    {
                        pair.original.position = pair.target.position + pair.offset;
                    }
                }
            }
        }
        /// <summary>
        /// Runs after animation in the frame, so the animator does not overwrite the copied pose
        /// before rendering.
        /// </summary>
        private void LateUpdate()
        {
            SyncBones();
        }
    }
}
