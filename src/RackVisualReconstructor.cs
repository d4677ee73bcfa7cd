/*
 * Rebuilds the visible geometry of a source prefab as a flat set of plain mesh objects under a
 * destination transform. Build first walks the prefab's MeshRenderers and then its
 * SkinnedMeshRenderers. It drops any renderer that is disabled, sits under an inactive object, or
 * appears only in a lower LOD level. For each remaining renderer it creates a child with a
 * sanitized pose, a mesh (skinned meshes are baked to a static copy), copied renderer settings and
 * a RackVisualPart record. After all children exist, the whole set is shifted so that its combined
 * bounds are centered on x and z and rest on y zero. Build returns the counts and the shift in a
 * Result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    internal static class RackVisualReconstructor
    {
        /// <summary>
        /// A local position longer than this many units, or a scale component whose absolute value
        /// exceeds the next limit, is treated as broken and replaced during flattening.
        /// </summary>
        private const float SuspiciousLocalPositionMagnitude = 20f;
        private const float SuspiciousScaleMagnitude = 50f;

        /// <summary>
        /// Summary returned by Build: how many parts came from each renderer kind, how many pose
        /// values were replaced, and the shift applied by alignment.
        /// </summary>
        internal readonly struct Result
        {
            internal readonly int MeshRendererCount;
            internal readonly int SkinnedRendererCount;
            internal readonly int SanitizedTransformCount;
            internal readonly Vector3 AlignmentOffset;

            internal int TotalRendererCount
            {
                get { return MeshRendererCount + SkinnedRendererCount; }
            }

            internal Result(int meshRendererCount, int skinnedRendererCount, int sanitizedTransformCount, Vector3 alignmentOffset)
            {
                MeshRendererCount = meshRendererCount;
                SkinnedRendererCount = skinnedRendererCount;
                SanitizedTransformCount = sanitizedTransformCount;
                AlignmentOffset = alignmentOffset;
            }
        }

        /// <summary>
        /// Pose of a leaf relative to the prefab root after its parent chain is flattened, plus the
        /// number of values replaced to get it.
        /// </summary>
        internal readonly struct TransformSnapshot
        {
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;
            internal readonly Vector3 Scale;
            internal readonly int SanitizedCount;

            internal TransformSnapshot(Vector3 position, Quaternion rotation, Vector3 scale, int sanitizedCount)
            {
                Position = position;
                Rotation = rotation;
                Scale = scale;
                SanitizedCount = sanitizedCount;
            }
        }

        /// <summary>
        /// Returns an all-zero Result without creating anything when either argument is missing.
        /// Mesh renderers are handled before skinned ones and share partIndex, so child names are
        /// numbered 00, 01, ... across both kinds. The counts include only parts that were actually
        /// created.
        /// </summary>
        internal static Result Build(GameObject sourcePrefab, Transform destinationRoot, int layer)
        {
            if (!sourcePrefab || !destinationRoot)
            {
                return new Result(0, 0, 0, Vector3.zero);
            }

            var parts = new List<RackVisualPart>();
            int meshRendererCount = 0;
            int skinnedRendererCount = 0;
            int sanitizedTransformCount = 0;
            int partIndex = 0;

            // Both LOD sets are gathered once here and reused for every renderer test below.
            HashSet<Renderer> lod0Renderers = CollectLod0Renderers(sourcePrefab);
            var lodControlledRenderers = CollectAllLodRenderers(sourcePrefab);

            // The true argument includes children on inactive objects. IsIntactRendererCandidate
            // then filters those out so that each one is logged as skipped.
            foreach (MeshRenderer sourceRenderer in sourcePrefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!sourceRenderer)
                {
                    continue;
                }

                if (!IsIntactRendererCandidate(sourcePrefab.transform, sourceRenderer, lod0Renderers, lodControlledRenderers))
                {
                    Jotunn.Logger.LogDebug(
                        "Skipping inactive/lower-LOD Iron rack renderer: " +
                        GetPath(sourcePrefab.transform, sourceRenderer.transform));
                    continue;
                }

                MeshFilter sourceFilter = sourceRenderer.GetComponent<MeshFilter>();
                // Renderers that have no mesh to share are dropped without a log line.
                if (!sourceFilter || !sourceFilter.sharedMesh)
                {
                    continue;
                }

                // The pose is relative to the prefab root, not to world space, so the copy keeps
                // the same layout under destinationRoot wherever the prefab itself sits.
                TransformSnapshot snapshot = BuildSanitizedTransform(sourcePrefab.transform, sourceRenderer.transform);
                sanitizedTransformCount += snapshot.SanitizedCount;

                var child = new GameObject("RackPart_" +
                                           partIndex.ToString("00") + "_" +
                                           SafeName(sourceFilter.sharedMesh.name));
                // Passing false means the snapshot applied next is read as local to
                // destinationRoot.
                child.transform.SetParent(destinationRoot, false);
                ApplySnapshot(child.transform, snapshot);

                child.layer = layer;

                var destinationFilter = child.AddComponent<MeshFilter>();
                // The prefab's mesh asset is referenced, not copied.
                destinationFilter.sharedMesh = sourceFilter.sharedMesh;

                var destinationRenderer = child.AddComponent<MeshRenderer>();
                CopyRendererSettings(sourceRenderer, destinationRenderer);
                destinationRenderer.enabled = sourceRenderer.enabled;

                var part = child.AddComponent<RackVisualPart>();
                part.Initialize(
                    partIndex,
                    GetPath(sourcePrefab.transform, sourceRenderer.transform),
                    sourceFilter.sharedMesh.name,
                    MaterialNames(sourceRenderer.sharedMaterials),
                    sourceFilter.sharedMesh.bounds,
                    snapshot.Position,
                    snapshot.Rotation.eulerAngles,
                    snapshot.Scale,
                    snapshot.SanitizedCount);

                parts.Add(part);
                meshRendererCount++;
                partIndex++;
            }

            // Skinned renderers are checked for a mesh before the candidate test, so ones without
            // a mesh are skipped without a log line.
            foreach (SkinnedMeshRenderer sourceSkinned in sourcePrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!sourceSkinned || !sourceSkinned.sharedMesh)
                {
                    continue;
                }

                if (!IsIntactRendererCandidate(sourcePrefab.transform, sourceSkinned, lod0Renderers, lodControlledRenderers))
                {
                    Jotunn.Logger.LogDebug(
                        "Skipping inactive/lower-LOD Iron rack skinned renderer: " +
                        GetPath(sourcePrefab.transform, sourceSkinned.transform));
                    continue;
                }

                TransformSnapshot snapshot = BuildSanitizedTransform(sourcePrefab.transform, sourceSkinned.transform);
                sanitizedTransformCount += snapshot.SanitizedCount;

                // Baking captures the skinned mesh in its current pose as a new static mesh, which
                // the created part then keeps. If baking throws, the empty mesh is destroyed at
                // once so that it is not left behind.
                var baked = new Mesh();
                try
                {
                    sourceSkinned.BakeMesh(baked);
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning(
                        "Could not bake Iron Cooking Station skinned renderer '" +
                        sourceSkinned.name + "': " + ex.Message);
                    UnityEngine.Object.DestroyImmediate(baked);
                    continue;
                }

                baked.name = "DSMR_Baked_" + sourceSkinned.sharedMesh.name;

                var child = new GameObject("RackPart_" +
                                           partIndex.ToString("00") + "_" +
                                           SafeName(baked.name));
                child.transform.SetParent(destinationRoot, false);
                ApplySnapshot(child.transform, snapshot);

                child.layer = layer;

                var destinationFilter = child.AddComponent<MeshFilter>();
                destinationFilter.sharedMesh = baked;

                var destinationRenderer = child.AddComponent<MeshRenderer>();
                // CopyRendererSettings takes MeshRenderer parameters only, so the same settings
                // are copied from the skinned renderer field by field here.
                destinationRenderer.sharedMaterials = sourceSkinned.sharedMaterials;
                destinationRenderer.enabled = sourceSkinned.enabled;
                destinationRenderer.shadowCastingMode = sourceSkinned.shadowCastingMode;
                destinationRenderer.receiveShadows = sourceSkinned.receiveShadows;
                destinationRenderer.lightProbeUsage = sourceSkinned.lightProbeUsage;
                destinationRenderer.reflectionProbeUsage = sourceSkinned.reflectionProbeUsage;
                destinationRenderer.renderingLayerMask = sourceSkinned.renderingLayerMask;

                RackVisualPart part = child.AddComponent<RackVisualPart>();
                part.Initialize(
                    partIndex,
                    GetPath(sourcePrefab.transform, sourceSkinned.transform),
                    baked.name,
                    MaterialNames(sourceSkinned.sharedMaterials),
                    baked.bounds,
                    snapshot.Position,
                    snapshot.Rotation.eulerAngles,
                    snapshot.Scale,
                    snapshot.SanitizedCount);

                parts.Add(part);
                skinnedRendererCount++;
                partIndex++;
            }

            // Alignment runs only after every part exists, because the shift comes from the bounds
            // of all parts together. The diagnostics are logged afterwards, so the positions they
            // report include the shift.
            Vector3 alignmentOffset = Vector3.zero;
            if (parts.Count > 0)
            {
                alignmentOffset = AlignPartsToGroundAndCenter(parts);
                Jotunn.Logger.LogInfo(
                    "Iron rack reconstruction alignment offset: " + Format(alignmentOffset) + ".");

                foreach (RackVisualPart part in parts)
                {
                    Jotunn.Logger.LogInfo(part.BuildDiagnosticLine("Iron rack intact part"));
                }

                // Produces a single summary line such as "...: 2 part(s): #0 Top | #1 Leg".
                var names = new System.Text.StringBuilder();
                names.Append("Iron Cooking Station intact visual decomposition: ");
                names.Append(parts.Count).Append(" part(s): ");

                for (int i = 0; i < parts.Count; i++)
                {
                    if (i > 0)
                    {
                        names.Append(" | ");
                    }

                    names.Append('#')
                        .Append(i)
                        .Append(' ')
                        .Append(parts[i].MeshName);
                }

                Jotunn.Logger.LogInfo(names.ToString());
            }

            return new Result(
                meshRendererCount,
                skinnedRendererCount,
                sanitizedTransformCount,
                alignmentOffset);
        }

        /// <summary>
        /// Collects the transforms from leaf up to sourceRoot, excluding sourceRoot, and reverses
        /// them so the top-most comes first. It then multiplies their local TRS matrices in that
        /// order, which maps leaf space into root space. Each bad local value is replaced before it
        /// is multiplied in. If leaf is sourceRoot, the chain is empty and the identity pose
        /// results. If sourceRoot is not an ancestor, the walk runs up to the scene root.
        /// </summary>
        internal static TransformSnapshot BuildSanitizedTransform(Transform sourceRoot, Transform leaf)
        {
            var chain = new List<Transform>();

            Transform current = leaf;
            while (current && current != sourceRoot)
            {
                chain.Add(current);
                current = current.parent;
            }

            chain.Reverse();

            Matrix4x4 matrix = Matrix4x4.identity;
            int sanitized = 0;

            foreach (Transform t in chain)
            {
                Vector3 localPosition = t.localPosition;
                Vector3 localScale = t.localScale;

                // Example: a local position of (25,0,0) has length 25, which is more than 20, so
                // it becomes zero and is counted. One node can add up to three to the count.
                if (!IsFinite(localPosition) ||
                    localPosition.magnitude > SuspiciousLocalPositionMagnitude)
                {
                    Jotunn.Logger.LogWarning(
                        "Iron rack reconstruction ignored suspicious local position on '" +
                        t.name + "': " + Format(localPosition));

                    localPosition = Vector3.zero;
                    sanitized++;
                }

                // Scale is tested per component, so (60,1,1) is reset to one as a whole even
                // though two of its components are normal.
                if (!IsFinite(localScale) ||
                    Mathf.Abs(localScale.x) > SuspiciousScaleMagnitude ||
                    Mathf.Abs(localScale.y) > SuspiciousScaleMagnitude ||
                    Mathf.Abs(localScale.z) > SuspiciousScaleMagnitude)
                {
                    Jotunn.Logger.LogWarning(
                        "Iron rack reconstruction ignored suspicious local scale on '" +
                        t.name + "': " + Format(localScale));

                    localScale = Vector3.one;
                    sanitized++;
                }

                Quaternion rotation = t.localRotation;
                if (!IsFinite(rotation))
                {
                    rotation = Quaternion.identity;
                    sanitized++;
                }

                // Multiplying on the right keeps parent-before-child order: matrix = top * ... *
                // leaf.
                matrix *= Matrix4x4.TRS(localPosition, rotation, localScale);
            }

            // The fourth column holds the translation. rotation and lossyScale are decomposed from
            // the matrix, so skew from non-uniform scale under rotation is lost.
            var position = (Vector3)matrix.GetColumn(3);
            Quaternion finalRotation = matrix.rotation;
            Vector3 finalScale = matrix.lossyScale;

            // The combined position is checked again because offsets that are each in range can
            // add up past the limit. For example, two nested nodes at 15 units along the same axis
            // give 30.
            if (!IsFinite(position) ||
                position.magnitude > SuspiciousLocalPositionMagnitude)
            {
                Jotunn.Logger.LogWarning(
                    "Iron rack flattened part still had a suspicious reconstructed position " +
                    Format(position) + "; grounding it at the visual root.");

                position = Vector3.zero;
                sanitized++;
            }

            // A non-finite final scale is reset without adding to the sanitized count.
            if (!IsFinite(finalScale))
            {
                finalScale = Vector3.one;
            }

            return new TransformSnapshot(position, finalRotation, finalScale, sanitized);
        }

        /// <summary>
        /// Writes the snapshot as local values, so the result depends on target's parent.
        /// </summary>
        internal static void ApplySnapshot(Transform target, TransformSnapshot snapshot)
        {
            target.localPosition = snapshot.Position;
            target.localRotation = snapshot.Rotation;
            target.localScale = snapshot.Scale;
        }

        private static void CopyRendererSettings(MeshRenderer source, MeshRenderer destination)
        {
            destination.sharedMaterials = source.sharedMaterials;
            destination.shadowCastingMode = source.shadowCastingMode;
            destination.receiveShadows = source.receiveShadows;
            destination.lightProbeUsage = source.lightProbeUsage;
            destination.reflectionProbeUsage = source.reflectionProbeUsage;
            destination.renderingLayerMask = source.renderingLayerMask;
        }

        /// <summary>
        /// Measures the bounds in the parts' parent space, from each part's local TRS and its
        /// mesh's local bounds. The offset puts the center of x and z on the origin and the lowest
        /// point at y zero. Example: a combined center of (1,0.5,-2) with min.y of 0.2 gives an
        /// offset of (-1,-0.2,2). If no part has a usable mesh, nothing moves and zero is returned.
        /// </summary>
        private static Vector3 AlignPartsToGroundAndCenter(List<RackVisualPart> parts)
        {
            bool initialized = false;
            var combined = new Bounds(Vector3.zero, Vector3.zero);

            foreach (RackVisualPart part in parts)
            {
                if (!part)
                {
                    continue;
                }

                MeshFilter filter = part.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh)
                {
                    continue;
                }

                Matrix4x4 transform = Matrix4x4.TRS(
                    part.transform.localPosition,
                    part.transform.localRotation,
                    part.transform.localScale);

                EncapsulateBounds(filter.sharedMesh.bounds, transform, ref combined, ref initialized);
            }

            if (!initialized)
            {
                return Vector3.zero;
            }

            Vector3 offset = new Vector3(
                -combined.center.x,
                -combined.min.y,
                -combined.center.z);

            foreach (RackVisualPart part in parts)
            {
                if (part)
                {
                    part.ApplyAlignmentOffset(offset);
                }
            }

            return offset;
        }

        /// <summary>
        /// Transforms all eight corners of the mesh's box, because after rotation any corner can be
        /// the extreme one. The result is the axis-aligned box around those corners, which can be
        /// larger than the mesh itself.
        /// </summary>
        private static void EncapsulateBounds(
            Bounds source,
            Matrix4x4 transform,
            ref Bounds combined,
            ref bool initialized)
        {
            Vector3 min = source.min;
            Vector3 max = source.max;

            for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
            for (int z = 0; z < 2; z++)
            {
                var corner = new Vector3(
                    x == 0 ? min.x : max.x,
                    y == 0 ? min.y : max.y,
                    z == 0 ? min.z : max.z);

                Vector3 transformed = transform.MultiplyPoint3x4(corner);

                // The first corner starts the box with zero size. Growing the initial zero Bounds
                // instead would wrongly pull the origin into the result.
                if (!initialized)
                {
                    combined = new Bounds(transformed, Vector3.zero);
                    initialized = true;
                }
                else
                {
                    combined.Encapsulate(transformed);
                }
            }
        }

        /// <summary>
        /// Gathers the level-0 renderers of every LODGroup in the prefab, including groups on
        /// inactive children. A group with no levels adds nothing.
        /// </summary>
        private static HashSet<Renderer> CollectLod0Renderers(GameObject sourcePrefab)
        {
            var result = new HashSet<Renderer>();

            foreach (LODGroup group in sourcePrefab.GetComponentsInChildren<LODGroup>(true))
            {
                if (!group)
                {
                    continue;
                }

                LOD[] lods = group.GetLODs();
                if (lods == null || lods.Length == 0)
                {
                    continue;
                }

                foreach (Renderer renderer in lods[0].renderers)
                {
                    if (renderer)
                    {
                        result.Add(renderer);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gathers every renderer listed at any level of any LODGroup. The candidate test uses this
        /// set to tell LOD-managed renderers apart from those that no group controls.
        /// </summary>
        private static HashSet<Renderer> CollectAllLodRenderers(GameObject sourcePrefab)
        {
            var result = new HashSet<Renderer>();

            foreach (LODGroup group in sourcePrefab.GetComponentsInChildren<LODGroup>(true))
            {
                if (!group)
                {
                    continue;
                }

                LOD[] lods = group.GetLODs();
                if (lods == null)
                {
                    continue;
                }

                foreach (LOD lod in lods)
                {
                    foreach (Renderer renderer in lod.renderers)
                    {
                        if (renderer)
                        {
                            result.Add(renderer);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rejects disabled renderers and renderers with an inactive object on the way to the root.
        /// A renderer listed at level 0 in one group and at a lower level in another stays a
        /// candidate, because membership in the level-0 set wins.
        /// </summary>
        private static bool IsIntactRendererCandidate(
            Transform sourceRoot,
            Renderer renderer,
            HashSet<Renderer> lod0Renderers,
            HashSet<Renderer> lodControlledRenderers)
        {
            if (!renderer || !renderer.enabled)
            {
                return false;
            }

            if (!IsActiveSelfChain(renderer.transform, sourceRoot))
            {
                return false;
            }

            // Remove lower-detail LOD meshes. Renderers that are not controlled by
            // any LODGroup remain candidates.
            if (lodControlledRenderers.Contains(renderer) &&
                !lod0Renderers.Contains(renderer))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks activeSelf on leaf and on each parent up to and including root. Ancestors above
        /// root are not checked, so the state of the prefab's own parent does not matter. If root
        /// is never reached, every ancestor is checked.
        /// </summary>
        internal static bool IsActiveSelfChain(Transform leaf, Transform root)
        {
            Transform current = leaf;

            while (current)
            {
                if (!current.gameObject.activeSelf)
                {
                    return false;
                }

                if (current == root)
                {
                    break;
                }

                current = current.parent;
            }

            return true;
        }

        /// <summary>
        /// Joins the names from just below root down to leaf with "/". A leaf at root/Frame/Hook
        /// gives "Frame/Hook", and a leaf equal to root gives an empty string.
        /// </summary>
        internal static string GetPath(Transform root, Transform leaf)
        {
            var parts = new List<string>();

            Transform current = leaf;
            while (current && current != root)
            {
                parts.Add(current.name);
                current = current.parent;
            }

            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        private static string MaterialNames(Material[] materials)
        {
            if (materials == null || materials.Length == 0)
            {
                return "<none>";
            }

            string[] names = new string[materials.Length];

            for (int i = 0; i < materials.Length; i++)
            {
                names[i] = materials[i] ? materials[i].name : "<null>";
            }

            return string.Join(",", names);
        }

        /// <summary>
        /// Replaces the platform's invalid file-name characters, spaces and both slash kinds with
        /// '_', so "Top Bar/01" becomes "Top_Bar_01". Null or empty input gives "Unnamed".
        /// </summary>
        private static string SafeName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "Unnamed";
            }

            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            foreach (char c in invalid)
            {
                value = value.Replace(c, '_');
            }

            return value.Replace(' ', '_').Replace('/', '_').Replace('\\', '_');
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(Quaternion value)
        {
            return IsFinite(value.x) &&
                   IsFinite(value.y) &&
                   IsFinite(value.z) &&
                   IsFinite(value.w);
        }

        /// <summary>
        /// NaN and both infinities count as not finite.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Uses the same three-decimal formatting as RackVisualPart's private Format.
        /// </summary>
        internal static string Format(Vector3 value)
        {
            return "(" +
                   value.x.ToString("0.###") + "," +
                   value.y.ToString("0.###") + "," +
                   value.z.ToString("0.###") + ")";
        }
    }
}
