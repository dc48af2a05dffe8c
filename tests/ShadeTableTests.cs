/*
 * Tests the shade-guide table. Saving with SaveFile and reading back with LoadFile through a
 * temporary file must give back every key, guide and master fit. GetShadeMaps reads all five
 * guides from the embedded table, with the tab counts asserted here. Unknown calibration, scanner
 * and algorithm triples give no maps and are reported unsupported. The legacy and table branches
 * of IsCalibrationSupported and GetLatestCalibrationVersion are also checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.ShadeMeasurement;
using Xunit;

namespace LanlaZa.ShadeMeasurement.Tests
{
    public class ShadeTableTests
    {
        [Fact]
        public void SaveFileThenLoadFileGivesBackEveryGuideInAProtectedFile()
        {
            var original = new ColorToShadeMapsTable();
            original.LoadFromResource();
            // The temporary file is deleted in the finally block even when an assert fails.
            string path = Path.GetTempFileName();
            try
            {
                original.SaveFile(path);
                var loaded = new ColorToShadeMapsTable();
                loaded.LoadFile(path);

                // The saved file is not readable as plain XML, so it was written in the protected
                // form.
                Assert.ThrowsAny<Exception>(() => XDocument.Load(path));
                Assert.Equal(original.ColorToShadeMapsDictionary.Keys, loaded.ColorToShadeMapsDictionary.Keys);
                var key = new ShadeMapKey(1, 0, 2);
                // For key (1, 0, 2), the systems are paired in order and each pair is compared by
                // tab system and by the name and Lab value of every tab.
                var systems = original.ColorToShadeMapsDictionary[key].ShadeTabSystems.Zip(loaded.ColorToShadeMapsDictionary[key].ShadeTabSystems);
                foreach (var (before, after) in systems)
                {
                    Assert.Equal(before.TabSystem, after.TabSystem);
                    Assert.Equal(before.Shades.Select(s => (s.Name, s.LabValue)), after.Shades.Select(s => (s.Name, s.LabValue)));
                }
                // Each entry holds exactly one master system; its lightness fit and every chroma
                // fit must survive the save.
                var masterBefore = original.ColorToShadeMapsDictionary[key].ShadeTabSystems.OfType<MasterShadeTabSystem>().Single();
                var masterAfter = loaded.ColorToShadeMapsDictionary[key].ShadeTabSystems.OfType<MasterShadeTabSystem>().Single();
                Assert.Equal((masterBefore.MasterLightnessFit.Intersect, masterBefore.MasterLightnessFit.Slope), (masterAfter.MasterLightnessFit.Intersect, masterAfter.MasterLightnessFit.Slope));
                Assert.Equal(masterBefore.MasterChromaFitMap.Select(e => (e.Key, e.Value.Intersect, e.Value.Slope)), masterAfter.MasterChromaFitMap.Select(e => (e.Key, e.Value.Intersect, e.Value.Slope)));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void GetShadeMapsReadsAllFiveGuidesFromTheEmbeddedTable()
        {
            ShadeCalibration maps = ShadeMatcher.GetShadeMaps(0, 1, 2).ShadeMaps;

            // Sixteen tabs in the classical and the three Ivoclar guides, 29 master tabs and 11
            // chroma fits.
            Assert.Equal(16, maps.VitaClassicShades.Length);
            Assert.Equal(29, maps.MasterShades.Length);
            Assert.Equal(11, maps.ChromaLinefits.Count);
            Assert.Equal(16, maps.IvoclarVivadentIPS.Length);
            Assert.Equal(16, maps.IvoclarVivadentAtoD.Length);
            Assert.Equal(16, maps.IvoclarVivadentChromascop.Length);
            Vector3f a3 = ShadeMatcherTests.ColorOf(maps.VitaClassicShades.Single(s => s.Name == "A3").LabValue);
            // A3's own colour gives tab 130 in Chromascop and A3 in the Ivoclar A to D guide, each
            // with confidence 1.
            Assert.Equal(new[] { ("IvoclarVivadentChromascop", "130", 1f) }, ShadeMatcherTests.Match(a3, ShadeMatcher.IvoclarVivadentChromascopSystemName, maps));
            Assert.Equal(new[] { ("IvoclarVivadentAtoD", "A3", 1f) }, ShadeMatcherTests.Match(a3, ShadeMatcher.IvoclarVivadentAtoDSystemName, maps));
        }

        [Theory]
        [InlineData(-1, 0, 0)]
        [InlineData(3, 0, 0)]
        [InlineData(1, 1, 2)]
        [InlineData(0, 2, 2)]
        [InlineData(0, 1, 3)]
        public void AnUnknownCalibrationScannerOrAlgorithmGivesNoMaps(int calibration, int scanner, int algorithm)
        {
            // The two calls agree: no maps is always paired with unsupported.
            Assert.Null(ShadeMatcher.GetShadeMaps(calibration, scanner, algorithm));
            Assert.False(ShadeMatcher.IsCalibrationSupported(calibration, scanner, algorithm));
        }

        [Fact]
        public void SupportedAndLatestCalibrationsFollowTheLegacyAndTableBranches()
        {
            // (2, 0, 5) is supported through the legacy branch and (0, 1, 2) through the table.
            Assert.True(ShadeMatcher.IsCalibrationSupported(2, 0, 5));
            Assert.True(ShadeMatcher.IsCalibrationSupported(0, 1, 2));
            // The arguments (1, 1) give version 2, while (2, 1) give 0.
            Assert.Equal(2, ShadeMatcher.GetLatestCalibrationVersion(1, 1));
            Assert.Equal(0, ShadeMatcher.GetLatestCalibrationVersion(2, 1));
        }
    }
}
