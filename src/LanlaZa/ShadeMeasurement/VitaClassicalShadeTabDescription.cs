/*
 * Describes the VITA classical shade tab: a concrete ShadeTabDescription with a plain list of
 * calibration samples and a fixed tab system, whose enum name becomes the XML element name.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace LanlaZa.ShadeMeasurement
{
    public sealed class VitaClassicalShadeTabDescription : ShadeTabDescription
    {
        private List<ShadeCalibrationSample> shades;

        [DebuggerNonUserCode, DebuggerStepThrough]
        public VitaClassicalShadeTabDescription()
        {
            // Assigned through the property so the list exists from construction; FromXml later
            // replaces it rather than filling it.
            Shades = new List<ShadeCalibrationSample>();
        }

        public override List<ShadeCalibrationSample> Shades { [DebuggerNonUserCode, DebuggerStepThrough] get { return shades; } [DebuggerStepThrough, DebuggerNonUserCode] set { shades = value; } }

        public override LanlaZa.ShadeMeasurement.ShadeTabSystem TabSystem
        {
            [DebuggerNonUserCode, DebuggerStepThrough]
            get
            {
                return LanlaZa.ShadeMeasurement.ShadeTabSystem.VitaClassical;
            }
        }
    }
}
