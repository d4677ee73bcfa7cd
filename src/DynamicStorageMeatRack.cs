/*
 * Declares three enums and a struct that groups a rack's editor settings; the file holds data
 * shapes only, with no logic.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DynamicStorageMeatRack
{
    internal enum MeatStorageClass
    {
        /// <summary>
        /// Unassigned has value zero, so an uninitialised MeatStorageClass field reads as
        /// Unassigned.
        /// </summary>
        Unassigned,
        Raw,
        Cooked,
    }

    internal enum LooksFullAtMode
    {
        OccupiedSlots25Percent,
        OccupiedSlots50Percent,
        OccupiedSlots75Percent,
        OccupiedSlots100Percent,
        MeatCount10,
        MeatCount20,
        MeatCount40,
        MeatCount60,
        MeatCount100,
        AlwaysFull,
        /// <summary>
        /// Default shares the value of OccupiedSlots50Percent, so the two compare equal; a zeroed
        /// field still reads as OccupiedSlots25Percent.
        /// </summary>
        Default = OccupiedSlots50Percent,
    }

    internal enum MeatRackBehaviour
    {
        Auto,
        SingleMeat,
        MixedMeat,
    }

    /// <summary>
    /// A default instance has zero scale and the first enum members: Auto and
    /// OccupiedSlots25Percent.
    /// </summary>
    internal struct MeatRackEditorState
    {
        internal float RackScale;
        internal float HeightOffset;
        internal float RackRotation;
        internal bool ScaleMeatWithRack;
        internal MeatRackBehaviour Behaviour;
        internal LooksFullAtMode LooksFullAt;
    }
}
