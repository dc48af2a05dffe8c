/*
 * Describes the Ivoclar Vivadent A–D shade tab: a concrete ShadeTabDescription that keeps its
 * calibration samples in a plain list and reports a fixed tab system, which the base class uses as
 * the XML element name.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace LanlaZa.ShadeMeasurement
{
    public sealed class IvoclarVivadentShadeTabDescription : ShadeTabDescription
    {
        private List<ShadeCalibrationSample> shades;

        [DebuggerNonUserCode, DebuggerStepThrough]
        public IvoclarVivadentShadeTabDescription()
        {
            // Starts with an empty list, so Shades is never null before FromXml or a caller fills
            // it.
            this.Shades = new List<ShadeCalibrationSample>();
        }

        public override List<ShadeCalibrationSample> Shades { [DebuggerStepThrough, DebuggerNonUserCode] get { return shades; } [DebuggerNonUserCode, DebuggerStepThrough] set { shades = value; } }

        public override LanlaZa.ShadeMeasurement.ShadeTabSystem TabSystem
        {
            [DebuggerStepThrough, DebuggerNonUserCode]
            get
            {
                return LanlaZa.ShadeMeasurement.ShadeTabSystem.IvoclarVivadentAtoD;
            }
        }
    }
}
