using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Makes every descendant of this object trail its parent's rotation with a lag. The root itself is
/// never moved.
/// </summary>
public class WigglyBones : MonoBehaviour
{
    public float damping = 12f;
    private List<Transform> bones = new List<Transform>(); // List to store bone transforms
    private List<Quaternion> relativeRotations = new List<Quaternion>(); // List to store relative rotations of each bone
    private List<Quaternion> oldRotations = new List<Quaternion>(); // List to store old bone rotations

    private void Start()
    {
        InitializeBones(); // Initialize bones at the start
    }

    private void InitializeBones()
    {
        TraverseHierarchy(transform); // Traverse the hierarchy of bones starting from the root bone
    }

    private void TraverseHierarchy(Transform root)
    {
        Stack<Transform> stack = new Stack<Transform>(); // Stack to store bones for traversal
        stack.Push(root); // Push root bone onto the stack

        while (stack.Count > 0)
        {
            Transform currentBone = stack.Pop(); // Pop a bone from the stack

            if (currentBone != transform) // Exclude the root bone
            {
                bones.Add(currentBone); // Add bone to the list of bones
                // The rest pose is stored in the parent's space at Start. Each frame the bone
                // chases this same offset from wherever the parent now is.
                relativeRotations.Add(Quaternion.Inverse(currentBone.parent.rotation) * currentBone.rotation); // Store the relative rotation of the bone
                oldRotations.Add(currentBone.rotation); // Store the old rotation of the bone
            }

            foreach (Transform child in currentBone) // Iterate through child bones
            {
                stack.Push(child); // Push child bone onto the stack for traversal
            }
        }
    }

    private void Update()
    {
        ApplyJiggleEffect(); // Apply jiggle effect to the bones
    }

    private void ApplyJiggleEffect()
    {
        for (int i = 0; i < bones.Count; i++) // Iterate through each bone
        {
            Quaternion goalRotation = bones[i].parent.rotation * relativeRotations[i]; // Calculate the desired rotation of the bone
            // Blends damping * deltaTime of the remaining gap, e.g. 12 * 0.016 = about 0.19 per
            // frame. Slerp clamps at 1, so below 12 fps the bone snaps to the goal.
            bones[i].rotation = Quaternion.Slerp(oldRotations[i], goalRotation, damping * Time.deltaTime); // Interpolate towards the goal rotation using damping
            // Next frame blends from the pose drawn here, not from where animation put the bone.
            oldRotations[i] = bones[i].rotation; // Update the old rotation
        }
    }
}
