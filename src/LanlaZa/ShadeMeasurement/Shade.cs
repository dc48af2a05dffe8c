/*
 * Defines three shade-tab descriptions, each reporting a fixed ShadeTabSystem value and keeping
 * its own list of calibration samples. The master system also carries a lightness line fit and a
 * map of chroma line fits keyed by a DML value. It extends the base XML round trip with these:
 * ToXml appends them to the element the base returns, and FromXml reads them back from the child
 * element named after TabSystem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.Xml.Serialization.Delphi;

namespace LanlaZa.ShadeMeasurement
{
	public sealed class MasterShadeTabSystem : ShadeTabDescription
	{
		private List<ShadeCalibrationSample> shades;
		private Linefit masterLightnessFit;

		/// <summary>
		/// Each key is the DML attribute of one MasterChromaFitMap element; FromXml replaces the
		/// whole dictionary rather than merging into it.
		/// </summary>
		public Dictionary<double, Linefit> MasterChromaFitMap = new Dictionary<double, Linefit>();

		/// <inheritdoc />
		public MasterShadeTabSystem()
		{
			// The list starts empty, so Shades is not null after construction unless a caller
			// assigns null.
			this.Shades = new List<ShadeCalibrationSample>();
		}

		/// <inheritdoc />
		public override ShadeTabSystem TabSystem => ShadeTabSystem.VitaLinearguide3DMASTER;

		/// <inheritdoc />
		public override List<ShadeCalibrationSample> Shades
		{
			get => this.shades;
			set => this.shades = value;
		}

		public Linefit MasterLightnessFit
		{
			get => this.masterLightnessFit;
			set => this.masterLightnessFit = value;
		}

		/// <inheritdoc />
		public override XElement ToXml()
		{
			var element = base.ToXml();

			// MasterLightnessFit must be set before this call, since its Intersect and Slope are
			// read directly. Each map entry becomes its own sibling element carrying DML,
			// Intersect and Slope. XAttribute writes doubles culture-invariantly, which matches
			// the InvariantCulture parsing in FromXml.
			element.Add(
				new XElement("MasterLightnessFit", new XAttribute("Intersect", this.MasterLightnessFit.Intersect), new XAttribute("Slope", this.MasterLightnessFit.Slope)),
				this.MasterChromaFitMap.Select(e => new XElement("MasterChromaFitMap", new XAttribute("DML", e.Key), new XAttribute("Intersect", e.Value.Intersect), new XAttribute("Slope", e.Value.Slope))));

			return element;
		}

		public override void FromXml(XElement element)
		{
			base.FromXml(element);

			// Reads from the child named after TabSystem, here VitaLinearguide3DMASTER. A missing
			// element or attribute throws NullReferenceException, and a malformed number throws
			// FormatException.
			var intersect = double.Parse(element.Element(this.TabSystem.ToString()).Element("MasterLightnessFit").Attribute("Intersect").Value, System.Globalization.CultureInfo.InvariantCulture);
			var slope = double.Parse(element.Element(this.TabSystem.ToString()).Element("MasterLightnessFit").Attribute("Slope").Value, System.Globalization.CultureInfo.InvariantCulture);
			this.MasterLightnessFit = new Linefit(intersect, slope);
			// With no MasterChromaFitMap elements the map becomes empty; two elements with the
			// same DML make ToDictionary throw ArgumentException.
			this.MasterChromaFitMap = element.Element(this.TabSystem.ToString()).Elements("MasterChromaFitMap").Select(e =>
			{
				var masterDml = double.Parse(e.Attribute("DML").Value, System.Globalization.CultureInfo.InvariantCulture);
				var masterIntersect = double.Parse(e.Attribute("Intersect").Value, System.Globalization.CultureInfo.InvariantCulture);
				var masterSlope = double.Parse(e.Attribute("Slope").Value, System.Globalization.CultureInfo.InvariantCulture);

				return new KeyValuePair<double, Linefit>(masterDml, new Linefit(masterIntersect, masterSlope));

			}).ToDictionary(e => e.Key, e => e.Value);
		}
	}

	public sealed class VivaDentShadeTabSystem : ShadeTabDescription
	{
		private List<ShadeCalibrationSample> shades;

		/// <inheritdoc />
		public VivaDentShadeTabSystem()
		{
			// Same empty-list start as the other descriptions; this one adds nothing to the base
			// XML.
			this.Shades = new List<ShadeCalibrationSample>();
		}

		/// <inheritdoc />
		public override ShadeTabSystem TabSystem => ShadeTabSystem.IvoclarVivadentIPS;

		/// <inheritdoc />
		public override List<ShadeCalibrationSample> Shades
		{
			get => this.shades;
			set => this.shades = value;
		}
	}

	public sealed class ChromascopeShadeTabSystem : ShadeTabDescription
	{
		private List<ShadeCalibrationSample> shades;

		/// <inheritdoc />
		public ChromascopeShadeTabSystem()
		{
			this.Shades = new List<ShadeCalibrationSample>();
		}

		/// <inheritdoc />
		public override ShadeTabSystem TabSystem => ShadeTabSystem.IvoclarVivadentChromascop;

		/// <inheritdoc />
		public override List<ShadeCalibrationSample> Shades
		{
			get => this.shades;
			set => this.shades = value;
		}
	}
}
