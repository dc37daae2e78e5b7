/*
 * Tracks ragdoll transforms, deletes each ragdoll 15 seconds after tracking began, and moves the
 * live ones with every floating-origin shift. Both Update and OnShift drop entries whose
 * transforms were destroyed elsewhere, without advancing the index, because RemoveAt moves the
 * next entry into the same slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ColonySurvival.Client
{
    public static class RagdollTracker
    {
        private struct RagdollItem
        {
            public Transform transform;
            public double creationTime;
            public RagdollItem(Transform transform, double creationTime)
            {
                this.transform = transform;
                this.creationTime = creationTime;
            }
        }
        private static List<RagdollItem> trackedTransforms;
        static RagdollTracker()
        {
            trackedTransforms = new List<RagdollItem>();
            FloatingOrigin.OnOriginShift += OnShift;
        }
        public static void StartTracking(Transform transform)
        {
            trackedTransforms.Add(new RagdollItem(transform, Welremex.Time.SecondsSinceStartDouble));
        }
        public static void Update()
        {
            double now = Welremex.Time.SecondsSinceStartDouble;
            int i = 0;
            while (i < trackedTransforms.Count)
            {
                RagdollItem ragdoll = trackedTransforms[i];
                if (ragdoll.transform == null)
                {
                    trackedTransforms.RemoveAt(i);
                }
                else
                {
                    // After 15 seconds the parent GameObject of the transform is destroyed, so a
                    // tracked transform is expected to have a parent. The entry is removed at once
                    // rather than waiting for Unity's deferred destroy.
                    if (now - ragdoll.creationTime > 15.0)
                    {
                        UnityEngine.Object.Destroy(ragdoll.transform.parent.gameObject);
                        trackedTransforms.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }
        private static void OnShift(Welremex.Vector3Int shift)
        {
            Vector3 offset = shift.Vector;
            int i = 0;
            while (i < trackedTransforms.Count)
            {
                RagdollItem ragdoll = trackedTransforms[i];
                if (ragdoll.transform == null)
                {
                    trackedTransforms.RemoveAt(i);
                }
                else
                {
                    // Subtracting the shift keeps each ragdoll at the same world spot after the
                    // origin moves.
                    ragdoll.transform.position -= offset;
                    i++;
                }
            }
        }
    }
}
