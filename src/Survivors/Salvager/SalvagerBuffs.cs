/*
 * Registers the survivor's three buff definitions through Content.CreateAndAddBuff, each with a
 * name, an icon from SalvagerAssets and a tint colour, and stores each result in a static field.
 */
using HG;
using RoR2;
using UnityEngine;

using SalvagerMod.Modules;
using SalvagerMod.Combat;

namespace SalvagerMod.Survivors.Salvager
{
    public static class SalvagerBuffs
    {
        public static BuffDef overdriveBuff;

        /// <summary>
        /// Reads the icons from SalvagerAssets when called, and overdriveBuff stays null until it
        /// runs.
        /// </summary>
        public static void Init()
        {
            overdriveBuff = Content.CreateAndAddBuff
            (
                "bdSalvagerOverdrive",
                SalvagerAssets.overdriveBuffIcon,
                new Color(0.918f, 0.702f, 0.302f),
                false,
                false
            );

            // This result and the next are stored on ReclamationMarks and RailSpikeImpale rather
            // than in this class.
            ReclamationMarks.markBuff = Content.CreateAndAddBuff
            (
                "bdSalvagerReclamationMark",
                SalvagerAssets.markBuffIcon,
                new Color(0.780f, 0.427f, 0.145f),
                false,
                false
            );

            RailSpikeImpale.impaledBuff = Content.CreateAndAddBuff
            (
                "bdSalvagerImpaled",
                SalvagerAssets.impaledBuffIcon,
                new Color(0.420f, 0.860f, 0.950f),  // cyan
                false,
                false
            );
        }
    }
}
