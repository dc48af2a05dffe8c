/*
 * Tests ShadeMatcher's matching and its colour conversions against the legacy calibration (0, 0,
 * 0), which is loaded once. ColorOf turns a tab's Lab value into the linear 0-255 RGB a scanner
 * would report; dividing by 1/255 multiplies by 255. Match runs MatchShades with a weight of 1 for
 * each reference colour and reduces each ShadeUI to its code, tab and confidence. Together these
 * let a test feed the exact colour of a tab and expect that tab back with confidence 1.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.ShadeMeasurement;
using Xunit;

namespace LanlaZa.ShadeMeasurement.Tests
{
    public class ShadeMatcherTests
    {
        private static readonly ShadeCalibration Legacy = ShadeMatcher.GetShadeMaps(0, 0, 0).ShadeMaps;

        /// <summary>The measured colour, as linear 0-255 RGB, of a tab's Lab value.</summary>
        internal static Vector3f ColorOf(Vector3d lab) => (ShadeMatcher.LabToLinearRgb(lab) / (1.0 / 255)).ToVector3f();

        /// <summary>
        /// The Cast lets the master tabs be concatenated with the classical ones; master tabs are
        /// searched first, and a name found in neither throws.
        /// </summary>
        private static Vector3d LabOf(string tab) => Legacy.MasterShades.Cast<ShadeCalibrationSample>().Concat(Legacy.VitaClassicShades).First(s => s.Name == tab).LabValue;

        private static Vector3f ColorOfTab(string tab) => ColorOf(LabOf(tab));

        internal static List<(string, string, float)> Match(Vector3f color, string system, ShadeCalibration maps = null, ShadeType shadeType = ShadeType.ToothShade, List<Vector3d> references = null)
        {
            // A null reference list becomes empty, and the weight list is built from it so the two
            // lists always have the same length.
            references = references ?? new List<Vector3d>();
            return ShadeMatcher.MatchShades(color, system, maps ?? Legacy, references, references.Select(r => 1.0).ToList(), shadeType)
                .Select(s => (s.ShadeCode, s.ShadeTab, s.Value)).ToList();
        }

        [Fact]
        public void MatchShadesFindsTheClassicalTabAndAMasterTabOnALegacyCalibration()
        {
            List<ShadeUI> results = ShadeMatcher.MatchShades(new Vector3f(125, 83, 48), ShadeMatcher.VitaClassicalSystemName, Legacy, new List<Vector3d>(), new List<double>()).ToList();

            Assert.Equal(2, results.Count);
            // The classical tab comes first, with full confidence.
            Assert.Equal(("VitaClassical", "A3", 1f), (results[0].ShadeCode, results[0].ShadeTab, results[0].Value));
            Assert.Equal("Vita3DMaster", results[1].ShadeCode);
            Assert.Contains(Legacy.MasterShades, shade => shade.Name == results[1].ShadeTab);
            // The classical result carries the display colour of its own tab and, in the next
            // assert, the display form of the measured colour.
            Assert.Equal(ShadeMatcher.GetShadeRgb("A3", Legacy), results[0].MasterDLADjustedColorRGBVector3d);
            Assert.Equal(ShadeMatcher.ToDisplayRgb(new Vector3d(125, 83, 48)), results[0].DLAdjustedColorRGBVector3d);
        }

        [Theory]
        [InlineData("3M2")]
        [InlineData("3L2.5")]
        [InlineData("3R2.5")]
        [InlineData("0M1")]
        public void Vita3DMasterNamesTheMasterTabOfItsOwnColour(string tab)
        {
            // A tab's own colour, matched against the 3D-Master guide, gives that tab alone with
            // confidence 1.
            Assert.Equal(new[] { ("Vita3DMaster", tab, 1f) }, Match(ColorOfTab(tab), ShadeMatcher.Vita3DMasterSystemName));
        }

        [Fact]
        public void AZeroMTabReplacesTheClassicalResult()
        {
            // For a 0M tab the classical system yields two results, and both are Vita3DMaster 0M2:
            // the master tab takes the place of the classical tab.
            Assert.Equal(new[] { ("Vita3DMaster", "0M2", 1f), ("Vita3DMaster", "0M2", 1f) }, Match(ColorOfTab("0M2"), ShadeMatcher.VitaClassicalSystemName));
        }

        [Fact]
        public void AStumpShadeGivesTheIpsTabAlone()
        {
            // A stump shade returns only the IPS guide's tab: A4's colour gives ND3.
            Assert.Equal(new[] { ("IvoclarVivadentIPS", "ND3", 1f) }, Match(ColorOfTab("A4"), ShadeMatcher.VitaClassicalSystemName, shadeType: ShadeType.StumpShade));
        }

        [Fact]
        public void AnInvalidOrDeviatingMeasurementGivesOneRejectedResult()
        {
            // A NaN channel gives one result with a null code, an empty tab and value -2.
            Assert.Equal(new[] { ((string)null, "", -2f) }, Match(new Vector3f(float.NaN, 80, 50), ShadeMatcher.VitaClassicalSystemName));
            // A white reference far from the A3 colour gives -1. The next assert shows that a
            // nearby reference (A3.5) leaves the usual two results.
            Assert.Equal(new[] { ((string)null, "", -1f) }, Match(ColorOfTab("A3"), ShadeMatcher.VitaClassicalSystemName, references: new List<Vector3d> { new Vector3d(255, 255, 255) }));
            Assert.Equal(2, Match(ColorOfTab("A3"), ShadeMatcher.VitaClassicalSystemName, references: new List<Vector3d> { ColorOfTab("A3.5").ToVector3d() }).Count);
        }

        [Theory]
        [InlineData(4, "A3", 1f)]
        [InlineData(7.5, "A3", 0.5f)]
        [InlineData(12, "", 0f)]
        public void ConfidenceFallsFromOneAtDistanceFiveToZeroAtTen(double distance, string tab, float confidence)
        {
            // A one-tab guide isolates the distance rule. Shifting only L by the given amount puts
            // the colour that far from A3: at 4 (below 5) confidence is 1, at 7.5 it is (10 − 7.5)
            // / 5 = 0.5, and at 12 (beyond 10) no tab is named and confidence is 0.
            Vector3d a3 = LabOf("A3");
            var maps = new ShadeCalibration { VitaClassicShades = new[] { new ShadeCalibrationSample("A3", a3) } };

            var result = Match(ColorOf(a3 + new Vector3d(distance, 0, 0)), ShadeMatcher.VitaClassicalSystemName, maps).Single();

            Assert.Equal(tab, result.Item2);
            Assert.Equal(confidence, result.Item3, 3);
        }

        [Fact]
        public void GetShadeRgbFindsMasterAndClassicalTabsAndGivesBlackForAnUnknownName()
        {
            // GetShadeRgb by calibration numbers gives the display form of the tab's Lab colour,
            // for both a master tab and a classical tab.
            foreach (string tab in new[] { "0M1", "C4" })
                Assert.True(ShadeMatcher.ToDisplayRgb(ShadeMatcher.LabToLinearRgb(LabOf(tab)) / (1.0 / 255)).EqualWithTolerancesScaled(ShadeMatcher.GetShadeRgb(tab, 0, 0, 0), 1e-9));
            // An unknown tab name gives black (all zeros) instead of throwing.
            Assert.Equal(Vector3d.Zero, ShadeMatcher.GetShadeRgb("Z9", 0, 0, 0));
        }

        [Fact]
        public void LabConversionsInvertEachOtherAndDisplayChannelsLieBetweenZeroAndOne()
        {
            Vector3d lab = new Vector3d(65.814, 6.422, 22.723);
            Vector3d back = ShadeMatcher.RgbToLab(ShadeMatcher.LabToLinearRgb(lab) / (1.0 / 255));
            Assert.True(back.EqualWithTolerancesScaled(lab, 1e-9));
            // Full white, 255 on every channel, maps to L = 100 with a and b at 0.
            Assert.True(ShadeMatcher.RgbToLab(new Vector3d(255, 255, 255)).EqualWithTolerancesScaled(new Vector3d(100, 0, 0), 1e-6));

            // 51/255 = 0.2 linear, and the sRGB curve gives 1.055 · 0.2^(1/2.4) − 0.055 ≈ 0.4845.
            // Blue at 400 is above 255 and comes out as 1.
            Vector3d display = ShadeMatcher.ToDisplayRgb(new Vector3d(51, 51, 400));
            Assert.Equal(0.4845, display.X, 4);
            Assert.Equal(0.4845, display.Y, 4);
            Assert.Equal(1, display.Z, 6);
        }
    }
}
