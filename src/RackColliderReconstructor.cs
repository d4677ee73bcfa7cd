using System;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace DynamicStorageMeatRack
{
    /// <summary>
    /// Rebuilds the iron rack's active, enabled, non-trigger colliders beneath the destination root,
    /// using sanitized copies of their transforms relative to the source prefab.
    /// </summary>
    internal static class RackColliderReconstructor
    {
        internal const string CollisionRootName = "DSMR_IronRackCollision";

        internal readonly struct Result
        {
            internal readonly int SourceColliderCount;
            internal readonly int ReconstructedColliderCount;
            internal readonly int TriggerColliderCount;
            internal readonly int UnsupportedColliderCount;
            internal readonly int SanitizedTransformCount;

            internal Result(int sourceColliderCount, int reconstructedColliderCount, int triggerColliderCount,
                int unsupportedColliderCount, int sanitizedTransformCount)
            {
                SourceColliderCount = sourceColliderCount;
                ReconstructedColliderCount = reconstructedColliderCount;
                TriggerColliderCount = triggerColliderCount;
                UnsupportedColliderCount = unsupportedColliderCount;
                SanitizedTransformCount = sanitizedTransformCount;
            }
        }

        /// <summary>
        /// Missing source or destination returns all-zero counts and creates nothing.
        /// </summary>
        internal static Result Build(GameObject sourcePrefab, Transform destinationRoot, Vector3 visualAlignmentOffset)
        {
            if (!sourcePrefab || !destinationRoot)
            {
                return new Result(0, 0, 0, 0, 0);
            }

            // Passing true includes colliders on inactive children; activity is then checked along
            // the chain back to the prefab root.
            Collider[] colliders = sourcePrefab.GetComponentsInChildren<Collider>(true);
            int reconstructed = 0;
            int triggerColliders = 0;
            int unsupported = 0;
            int sanitizedTransforms = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider source = colliders[i];
                // Disabled colliders, or those under an inactive object, are skipped silently and
                // not counted in any tally.
                if (!source || !source.enabled ||
                    !RackVisualReconstructor.IsActiveSelfChain(source.transform, sourcePrefab.transform))
                {
                    continue;
                }

                string originalPath = RackVisualReconstructor.GetPath(sourcePrefab.transform, source.transform);
                if (source.isTrigger)
                {
                    triggerColliders++;
                    // Triggers are only logged and counted, so the rebuilt set is purely blocking
                    // geometry.
                    Logger.LogInfo("Iron rack collider skipped trigger: path='" + originalPath +
                        "', type=" + source.GetType().Name + ".");
                    continue;
                }

                RackVisualReconstructor.TransformSnapshot snapshot =
                    RackVisualReconstructor.BuildSanitizedTransform(sourcePrefab.transform, source.transform);
                sanitizedTransforms += snapshot.SanitizedCount;

                // The name uses the running count of successful copies, so a failed copy's index
                // is reused by the next holder.
                var holder = new GameObject("RackCollider_" + reconstructed.ToString("00") + "_" +
                    source.GetType().Name);
                // Passing false keeps local values as given, so ApplySnapshot sets the pose
                // relative to destinationRoot rather than world space.
                holder.transform.SetParent(destinationRoot, false);
                RackVisualReconstructor.ApplySnapshot(holder.transform, snapshot);
                // Keep the collider aligned with the visual children.
                holder.transform.localPosition += visualAlignmentOffset;
                // Layer is copied from the source object so collision filtering matches the
                // original.
                holder.layer = source.gameObject.layer;

                Collider copy = CopyCollider(source, holder);
                if (!copy)
                {
                    unsupported++;
                    // DestroyImmediate removes the empty holder now, so no collider-less object
                    // remains under the root.
                    UnityEngine.Object.DestroyImmediate(holder);
                    Logger.LogWarning("Iron rack collider type was not reconstructed: path='" + originalPath +
                        "', type=" + source.GetType().FullName + ".");
                    continue;
                }

                reconstructed++;
                // reconstructed has already been incremented, so subtracting one gives the
                // zero-based index that matches the holder name.
                Logger.LogInfo(BuildDiagnosticLine(reconstructed - 1, originalPath, source, copy, snapshot,
                    visualAlignmentOffset));
            }

            Logger.LogInfo("Iron Cooking Station collision decomposition: source=" + colliders.Length +
                ", reconstructedBlocking=" + reconstructed + ", skippedTriggers=" + triggerColliders +
                ", unsupported=" + unsupported + ", sanitizedTransforms=" + sanitizedTransforms + ".");
            // SourceColliderCount counts every collider found, including skipped disabled or
            // inactive ones, so the other counts need not add up to it.
            return new Result(colliders.Length, reconstructed, triggerColliders, unsupported,
                sanitizedTransforms);
        }

        private static Collider CopyCollider(Collider source, GameObject destination)
        {
            if (source is BoxCollider existingBox)
            {
                var copy = destination.AddComponent<BoxCollider>();
                copy.center = existingBox.center;
                copy.size = existingBox.size;
                CopyCommon(existingBox, copy);
                return copy;
            }

            if (source is CapsuleCollider existingCapsule)
            {
                var copy = destination.AddComponent<CapsuleCollider>();
                copy.center = existingCapsule.center;
                copy.radius = existingCapsule.radius;
                copy.height = existingCapsule.height;
                copy.direction = existingCapsule.direction;
                CopyCommon(existingCapsule, copy);
                return copy;
            }

            if (source is SphereCollider existingSphere)
            {
                var copy = destination.AddComponent<SphereCollider>();
                copy.center = existingSphere.center;
                copy.radius = existingSphere.radius;
                CopyCommon(existingSphere, copy);
                return copy;
            }

            // A mesh collider with no shared mesh counts as unsupported, like any other unhandled
            // collider type.
            if (source is MeshCollider existingMesh && existingMesh.sharedMesh)
            {
                var copy = destination.AddComponent<MeshCollider>();
                copy.sharedMesh = existingMesh.sharedMesh;
                copy.convex = existingMesh.convex;
                CopyCommon(existingMesh, copy);
                return copy;
            }

            return null;
        }

        private static void CopyCommon(Collider source, Collider destination)
        {
            destination.enabled = source.enabled;
            // Copies are always blocking; the physics material is kept.
            destination.isTrigger = false;
            destination.sharedMaterial = source.sharedMaterial;
        }

        private static string BuildDiagnosticLine(int index, string path, Collider source, Collider clone,
            RackVisualReconstructor.TransformSnapshot snapshot, Vector3 alignmentOffset)
        {
            string geometry = DescribeGeometry(clone);
            // The logged position includes the alignment offset, matching where the holder
            // actually ends up.
            return "Iron rack blocking collider #" + index +
                ": path='" + path + "', type=" + source.GetType().Name +
                ", layer=" + source.gameObject.layer +
                ", reconstructedPos=" + RackVisualReconstructor.Format(snapshot.Position + alignmentOffset) +
                ", reconstructedEuler=" + RackVisualReconstructor.Format(snapshot.Rotation.eulerAngles) +
                ", reconstructedScale=" + RackVisualReconstructor.Format(snapshot.Scale) +
                ", " + geometry + ", sanitized=" + snapshot.SanitizedCount + ".";
        }

        private static string DescribeGeometry(Collider collider)
        {
            var box = collider as BoxCollider;
            if (box)
            {
                return "center=" + RackVisualReconstructor.Format(box.center) +
                    ", size=" + RackVisualReconstructor.Format(box.size);
            }
            var capsule = collider as CapsuleCollider;
            if (capsule)
            {
                return "center=" + RackVisualReconstructor.Format(capsule.center) +
                    ", radius=" + capsule.radius.ToString("0.###") +
                    ", height=" + capsule.height.ToString("0.###") +
                    ", direction=" + capsule.direction;
            }
            var sphere = collider as SphereCollider;
            if (sphere)
            {
                return "center=" + RackVisualReconstructor.Format(sphere.center) +
                    ", radius=" + sphere.radius.ToString("0.###");
            }
            var mesh = collider as MeshCollider;
            if (mesh)
            {
                // The mesh name is guarded with a placeholder so that logging cannot fail on a
                // missing mesh.
                return "mesh='" + (mesh.sharedMesh ? mesh.sharedMesh.name : "<null>") +
                    "', convex=" + mesh.convex;
            }
            return "geometry=<unknown>";
        }
    }
}
