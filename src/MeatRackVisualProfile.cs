using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    /// <summary>
    /// Snapshot of the per-meat visual tunings and hook anchor offsets applied to each hook slot,
    /// with editor overrides and a text serialization format.
    /// </summary>
    internal sealed class MeatRackVisualProfile
    {
        private const int FormatVersion = 2;

        /// <summary>
        /// Keys use ordinal comparison, so lookups and the sorted serialized order are
        /// case-sensitive and culture-independent.
        /// </summary>
        private readonly Dictionary<string, MeatVisualTuning> meatTunings =
            new Dictionary<string, MeatVisualTuning>(StringComparer.Ordinal);
        private readonly HashSet<string> editorOverrides = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Five hook slots; Serialize writes exactly five offsets and TryDeserialize rejects any
        /// other count.
        /// </summary>
        private readonly Vector3[] hookOffsets = new Vector3[5];

        /// <summary>
        /// A null plugin yields neutral tunings for every catalog meat and zero offsets for every
        /// hook, so a profile is always fully populated.
        /// </summary>
        internal static MeatRackVisualProfile Capture(DynamicStorageMeatRackPlugin plugin)
        {
            var profile = new MeatRackVisualProfile();
            foreach (MeatDefinition definition in MeatCatalog.CalibrationDefinitions)
            {
                profile.meatTunings[definition.PrefabName] = plugin != null
                    ? plugin.GetMeatVisualTuning(definition.PrefabName)
                    : NeutralTuning();
            }

            for (int hook = 0; hook < profile.hookOffsets.Length; hook++)
            {
                profile.hookOffsets[hook] = plugin != null ? plugin.GetHookAnchorOffset(hook) : Vector3.zero;
            }

            return profile;
        }

        /// <summary>
        /// Exact prefab name wins, then its calibration family, then neutral; this never returns a
        /// missing value, so use HasMeatTuning to tell a real entry from the fallback.
        /// </summary>
        internal MeatVisualTuning GetMeatTuning(string prefabName)
        {
            if (!string.IsNullOrEmpty(prefabName) && meatTunings.TryGetValue(prefabName, out MeatVisualTuning exact))
            {
                return exact;
            }

            string calibrationName = MeatCatalog.CalibrationPrefabName(prefabName);
            return !string.IsNullOrEmpty(calibrationName) && meatTunings.TryGetValue(calibrationName, out MeatVisualTuning family)
                ? family
                : NeutralTuning();
        }

        internal bool HasMeatTuning(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            if (meatTunings.ContainsKey(prefabName))
            {
                return true;
            }

            string calibrationName = MeatCatalog.CalibrationPrefabName(prefabName);
            return !string.IsNullOrEmpty(calibrationName) && meatTunings.ContainsKey(calibrationName);
        }

        internal bool HasEditorOverride(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && editorOverrides.Contains(prefabName);
        }

        internal void SetEditorTuning(string prefabName, MeatVisualTuning tuning)
        {
            // Names containing ',', ';' or '|' are refused because those characters delimit
            // fields, entries and sections in the serialized text.
            if (string.IsNullOrEmpty(prefabName) || prefabName.IndexOfAny(new[] { ',', ';', '|' }) >= 0)
            {
                return;
            }

            meatTunings[prefabName] = tuning;
            editorOverrides.Add(prefabName);
        }

        internal Vector3 GetHookOffset(int hookIndex)
        {
            // Out-of-range indices are clamped rather than rejected: -3 reads hook 0 and 9 reads
            // hook 4.
            hookIndex = Mathf.Clamp(hookIndex, 0, hookOffsets.Length - 1);
            return hookOffsets[hookIndex];
        }

        internal string Serialize()
        {
            var b = new StringBuilder(2600);
            // Layout is "version|meat entries|hook offsets|editor overrides"; each meat entry is
            // the name plus 14 comma-separated floats, 15 fields in all.
            b.Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('|');
            var meatNames = new List<string>(meatTunings.Keys);
            meatNames.Sort(StringComparer.Ordinal);
            bool first = true;
            foreach (string name in meatNames)
            {
                // Skipped because a delimiter inside the name would shift every following field on
                // read-back.
                if (name.IndexOfAny(new[] { ',', ';', '|' }) >= 0)
                {
                    continue;
                }

                if (!first)
                {
                    b.Append(';');
                }

                first = false;
                MeatVisualTuning t = meatTunings[name];
                b.Append(name);
                // Field order here must match the MeatVisualTuning constructor order used by
                // TryDeserialize and NeutralTuning.
                Append(b, t.Scale); Append(b, t.LengthScale); Append(b, t.WidthScale); Append(b, t.ThicknessScale);
                Append(b, t.RotationX); Append(b, t.RotationY); Append(b, t.RotationZ);
                Append(b, t.HeightOffset); Append(b, t.AnchorOffsetX); Append(b, t.AnchorOffsetY);
                Append(b, t.AnchorOffsetZ); Append(b, t.RotationVarianceY); Append(b, t.HeightAnchorVariance);
                Append(b, t.ScaleVariance);
            }

            b.Append('|');
            for (int i = 0; i < hookOffsets.Length; i++)
            {
                if (i > 0)
                {
                    b.Append(';');
                }

                Vector3 offset = hookOffsets[i];
                // "R" with the invariant culture round-trips the exact float and always uses '.'
                // as the decimal point.
                b.Append(offset.x.ToString("R", CultureInfo.InvariantCulture)).Append(',');
                b.Append(offset.y.ToString("R", CultureInfo.InvariantCulture)).Append(',');
                b.Append(offset.z.ToString("R", CultureInfo.InvariantCulture));
            }

            b.Append('|');
            meatNames = new List<string>(editorOverrides);
            meatNames.Sort(StringComparer.Ordinal);
            // Editor override names are written unfiltered; SetEditorTuning is the only place they
            // are added, and it already rejects delimiter characters.
            b.Append(string.Join(";", meatNames.ToArray()));
            return b.ToString();
        }

        internal static bool TryDeserialize(string payload, out MeatRackVisualProfile profile)
        {
            profile = null;
            if (string.IsNullOrEmpty(payload)) return false;
            try
            {
                string[] sections = payload.Split('|');
                // Version 1 has three sections and version 2 has four; any other version, or a
                // mismatched count, is rejected.
                if (sections.Length != 3 && sections.Length != 4) return false;
                if (!int.TryParse(sections[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int version) ||
                    (version != 1 && version != 2) ||
                    version == 1 && sections.Length != 3 || version == 2 && sections.Length != 4) return false;

                var parsed = new MeatRackVisualProfile();
                foreach (string entry in sections[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split(',');
                    // A malformed meat entry is dropped on its own; it does not reject the whole
                    // payload.
                    if (parts.Length != 15) continue;
                    // Names are normalized on read, so a stored name may come back under a
                    // different key.
                    string name = MeatCatalog.NormalizePrefabName(parts[0]);
                    if (string.IsNullOrEmpty(name)) continue;
                    var values = new float[14];
                    bool valid = true;
                    for (int i = 0; i < values.Length && valid; i++)
                    {
                        valid = float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
                    }

                    if (!valid) continue;
                    parsed.meatTunings[name] = new MeatVisualTuning(values[0], values[1], values[2], values[3],
                        values[4], values[5], values[6], values[7], values[8], values[9], values[10],
                        values[11], values[12], values[13]);
                }

                string[] hooks = sections[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Unlike meat entries, any bad hook entry rejects the entire payload.
                if (hooks.Length != 5) return false;
                for (int hook = 0; hook < hooks.Length; hook++)
                {
                    string[] parts = hooks[hook].Split(',');
                    if (parts.Length != 3 ||
                        !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                        !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                        !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    {
                        return false;
                    }

                    parsed.hookOffsets[hook] = new Vector3(x, y, z);
                }

                // Every legacy calibration meat must be present, otherwise the payload is rejected
                // even when everything else parsed.
                foreach (MeatDefinition definition in MeatCatalog.LegacyCalibrationDefinitions)
                {
                    if (!parsed.meatTunings.ContainsKey(definition.PrefabName))
                    {
                        return false;
                    }
                }

                if (version == 2)
                {
                    // An override is kept only when its meat tuning survived parsing, so override
                    // names always have a matching tuning.
                    foreach (string entry in sections[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Normalized as the meat entries are, so an override keeps its tuning.
                        string name = MeatCatalog.NormalizePrefabName(entry);
                        if (parsed.meatTunings.ContainsKey(name))
                        {
                            parsed.editorOverrides.Add(name);
                        }
                    }
                }

                profile = parsed;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void Append(StringBuilder builder, float value)
        {
            builder.Append(',').Append(value.ToString("R", CultureInfo.InvariantCulture));
        }

        private static MeatVisualTuning NeutralTuning()
        {
            // Identity tuning: the four scales are 1 and every rotation, offset and variance is 0.
            return new MeatVisualTuning(1f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
        }
    }

    internal static class MeatTuningEditorFields
    {
        /// <summary>
        /// Index i in Labels, Minimum, Maximum and Get refers to the same field, in serialized
        /// order.
        /// </summary>
        internal static readonly string[] Labels =
        {
            "Overall scale", "Length", "Width", "Thickness",
            "Rotation X", "Rotation Y", "Rotation Z", "Height",
            "Anchor X", "Anchor Y", "Anchor Z",
            "Rotation variation", "Height variation", "Scale variation"
        };

        internal static readonly float[] Minimum = { 0.05f, 0.25f, 0.25f, 0.25f, -180f, -180f, -180f, -2f, -1f, -1f, -1f, 0f, 0f, 0f };
        /// <summary>
        /// Variance upper limits: 180 degrees of Y rotation, 0.30 height and 0.50 scale.
        /// </summary>
        internal static readonly float[] Maximum = { 5.00f, 3.00f, 3.00f, 3.00f, 180f, 180f, 180f, 2f, 1f, 1f, 1f, 180f, 0.30f, 0.50f };

        internal static float Get(MeatVisualTuning t, int index)
        {
            switch (index)
            {
                case 0: return t.Scale; case 1: return t.LengthScale;
                case 2: return t.WidthScale; case 3: return t.ThicknessScale;
                case 4: return t.RotationX; case 5: return t.RotationY; case 6: return t.RotationZ;
                case 7: return t.HeightOffset; case 8: return t.AnchorOffsetX;
                case 9: return t.AnchorOffsetY; case 10: return t.AnchorOffsetZ;
                case 11: return t.RotationVarianceY; case 12: return t.HeightAnchorVariance;
                case 13: return t.ScaleVariance; default: return 0f;
            }
        }

        internal static MeatVisualTuning With(MeatVisualTuning t, int index, float value)
        {
            // Rebuilds every field from Get so that only the chosen one changes; an index outside
            // 0..13 throws.
            var values = new float[Labels.Length];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = Get(t, i);
            }

            // Only the edited field is clamped; the others are copied as they are, even when out
            // of range.
            values[index] = Mathf.Clamp(value, Minimum[index], Maximum[index]);
            return new MeatVisualTuning(values[0], values[1], values[2], values[3], values[4], values[5], values[6],
                values[7], values[8], values[9], values[10], values[11], values[12], values[13]);
        }

        internal static string Format(int index, float value)
        {
            // Rotations (4-6) and rotation variation (11) show as whole degrees, e.g. 12.6 becomes
            // "13°"; other fields show two decimals in the current culture.
            return index >= 4 && index <= 6 || index == 11
                ? Mathf.RoundToInt(value) + "°"
                : value.ToString("0.00");
        }
    }
}
