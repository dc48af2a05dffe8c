/*
 * Turns a shade tab's calibration samples into XML and back. The element name comes from the
 * subclass's TabSystem, so each tab system reads and writes its own section. Each sample becomes a
 * ShadeDescription holding its name and three Lab coordinates. FromXml replaces the whole Shades
 * list rather than merging into it.
 */
using LanlaZa.Maths.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace LanlaZa.ShadeMeasurement
{
    public abstract class ShadeTabDescription
    {
        [DebuggerNonUserCode, DebuggerStepThrough]
        protected ShadeTabDescription()
        {
        }

        [DebuggerStepThrough, DebuggerNonUserCode]
        public virtual XElement ToXml()
        {
            // Doubles written through XAttribute use invariant formatting, which matches the
            // InvariantCulture parsing in FromXml, so values round-trip under any locale.
            return new XElement(TabSystem.ToString(), from shade in Shades select new XElement("ShadeDescription", new object[] { new XElement("ShadeName", shade.Name), new XElement("LabValue", new object[] { new XAttribute("X", shade.LabValue.X), new XAttribute("Y", shade.LabValue.Y), new XAttribute("Z", shade.LabValue.Z) }) }));
        }

        [DebuggerNonUserCode, DebuggerStepThrough]
        public virtual void FromXml(XElement element)
        {
            // The argument must be the parent of what ToXml returns, because the tab-system
            // element is looked up as a child. A missing ShadeName, LabValue or X/Y/Z attribute
            // ends in a NullReferenceException, and a list already assigned to Shades is replaced
            // rather than added to.
            Shades = (from shadeElem in element.Element(TabSystem.ToString()).Elements("ShadeDescription") select new ShadeCalibrationSample(shadeElem.Element("ShadeName").Value, new Vector3d(Convert.ToDouble(shadeElem.Element("LabValue").Attribute("X").Value, CultureInfo.InvariantCulture), Convert.ToDouble(shadeElem.Element("LabValue").Attribute("Y").Value, CultureInfo.InvariantCulture), Convert.ToDouble(shadeElem.Element("LabValue").Attribute("Z").Value, CultureInfo.InvariantCulture)))).ToList<ShadeCalibrationSample>();
        }

        public abstract LanlaZa.ShadeMeasurement.ShadeTabSystem TabSystem { [DebuggerNonUserCode, DebuggerStepThrough] get; }

        public abstract List<ShadeCalibrationSample> Shades { [DebuggerStepThrough, DebuggerNonUserCode] get; [DebuggerStepThrough, DebuggerNonUserCode] set; }
    }
}
