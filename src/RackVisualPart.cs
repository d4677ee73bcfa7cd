/*
 * Records where each rebuilt child object's mesh came from and what pose it was given, so that the
 * part can describe itself in one log line. Initialize stores the values once, right after the
 * object is built. ApplyAlignmentOffset later moves the object and keeps the stored position in
 * step with it. BuildDiagnosticLine reads every stored value back through the properties.
 */
using UnityEngine;

namespace DynamicStorageMeatRack
{
    internal sealed class RackVisualPart : MonoBehaviour
    {
        [SerializeField] private int index;
        [SerializeField] private string sourcePath;
        [SerializeField] private string meshName;
        [SerializeField] private string materials;
        [SerializeField] private Bounds meshBounds;
        [SerializeField] private Vector3 reconstructedPosition;
        [SerializeField] private Vector3 reconstructedEuler;
        [SerializeField] private Vector3 reconstructedScale;
        [SerializeField] private int sanitizedTransformCount;

        internal int Index { get { return index; } }
        internal string SourcePath { get { return sourcePath; } }
        internal string MeshName { get { return meshName; } }
        internal string Materials { get { return materials; } }
        internal Bounds MeshBounds { get { return meshBounds; } }
        internal Vector3 ReconstructedPosition { get { return reconstructedPosition; } }
        internal Vector3 ReconstructedEuler { get { return reconstructedEuler; } }
        internal Vector3 ReconstructedScale { get { return reconstructedScale; } }
        internal int SanitizedTransformCount { get { return sanitizedTransformCount; } }

        /// <summary>
        /// Null strings are stored as empty, so readers of the string properties never get null.
        /// Bounds, vectors and counts are stored exactly as given.
        /// </summary>
        internal void Initialize(
            int partIndex,
            string partSourcePath,
            string partMeshName,
            string partMaterials,
            Bounds partMeshBounds,
            Vector3 partReconstructedPosition,
            Vector3 partReconstructedEuler,
            Vector3 partReconstructedScale,
            int partSanitizedTransformCount)
        {
            index = partIndex;
            sourcePath = partSourcePath ?? string.Empty;
            meshName = partMeshName ?? string.Empty;
            materials = partMaterials ?? string.Empty;
            meshBounds = partMeshBounds;
            reconstructedPosition = partReconstructedPosition;
            reconstructedEuler = partReconstructedEuler;
            reconstructedScale = partReconstructedScale;
            sanitizedTransformCount = partSanitizedTransformCount;
        }

        /// <summary>
        /// Moves the object by offset in its parent's space and then reads localPosition back.
        /// ReconstructedPosition therefore reports the pose after alignment, not the one passed to
        /// Initialize. Calling this twice applies both offsets.
        /// </summary>
        internal void ApplyAlignmentOffset(Vector3 offset)
        {
            transform.localPosition += offset;
            reconstructedPosition = transform.localPosition;
        }

        /// <summary>
        /// Builds text such as "pfx #3: path='Frame/Hook', mesh='m', materials='a,b',
        /// meshBoundsCenter=(0,0.5,0), ..., sanitized=0." Every vector goes through Format.
        /// </summary>
        internal string BuildDiagnosticLine(string prefix)
        {
            return prefix +
                   " #" + Index +
                   ": path='" + SourcePath + "'" +
                   ", mesh='" + MeshName + "'" +
                   ", materials='" + Materials + "'" +
                   ", meshBoundsCenter=" + Format(MeshBounds.center) +
                   ", meshBoundsSize=" + Format(MeshBounds.size) +
                   ", reconstructedPos=" + Format(ReconstructedPosition) +
                   ", reconstructedEuler=" + Format(ReconstructedEuler) +
                   ", reconstructedScale=" + Format(ReconstructedScale) +
                   ", sanitized=" + SanitizedTransformCount + ".";
        }

        /// <summary>
        /// Rounds each component to at most three decimals and drops trailing zeros, so (1.23456,
        /// 2, -0.5) gives "(1.235,2,-0.5)". The decimal separator follows the current culture.
        /// </summary>
        private static string Format(Vector3 value)
        {
            return "(" +
                   value.x.ToString("0.###") + "," +
                   value.y.ToString("0.###") + "," +
                   value.z.ToString("0.###") + ")";
        }
    }
}
