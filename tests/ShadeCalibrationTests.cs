/*
 * Tests the binary and host round trips of ShadeCalibration. Write serialises maps with a
 * BinaryWriter and Read parses them back with a BinaryReader, both using UTF-16 text. Describe
 * turns every guide, master letter and fit into one string, so a single string comparison checks
 * that nothing changed. Further tests check the version 2 stream layout, master letter parsing
 * from tab names and the letter flags. The last two carry maps through TSysObjectColorToShadeMaps,
 * once as binary data and once as XML with an optional key.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.ShadeMeasurement;
using Xunit;

namespace LanlaZa.ShadeMeasurement.Tests
{
    public class ShadeCalibrationTests
    {
        /// <summary>Every guide's tabs, the master letters and the fits, as text.</summary>
        private static string Describe(ShadeCalibration maps)
        {
            // A missing guide prints "none", so a guide that is null on both sides still compares
            // equal; only MasterShade entries add a letter, since the `as` cast gives null for the
            // others. The "R" format writes each double so it reads back exactly, so even a
            // one-bit change shows up.
            Func<ShadeCalibrationSample[], string> tabs = shades => shades == null ? "none" : string.Join(" ", shades.Select(s => $"{s.Name}{(s as MasterShade)?.Letter}({s.LabValue.X:R},{s.LabValue.Y:R},{s.LabValue.Z:R})"));
            // The null-conditional accesses print a missing lightness fit as blanks instead of
            // throwing.
            return string.Join("\n", tabs(maps.VitaClassicShades), tabs(maps.MasterShades), tabs(maps.IvoclarVivadentIPS), tabs(maps.IvoclarVivadentAtoD), tabs(maps.IvoclarVivadentChromascop),
                $"{maps.MasterLightnessFit?.Intersect:R} {maps.MasterLightnessFit?.Slope:R}", string.Join(" ", maps.ChromaLinefits.Select(e => $"{e.Key:R}:{e.Value.Intersect:R}/{e.Value.Slope:R}")));
        }

        /// <summary>
        /// Disposing the writer flushes it and closes the MemoryStream; ToArray still returns the
        /// bytes after the stream is closed. The encoding must match the one used in Read.
        /// </summary>
        private static byte[] Write(ShadeCalibration maps)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.Unicode))
                    maps.WriteToFile(writer);
                return stream.ToArray();
            }
        }

        private static ShadeCalibration Read(byte[] data)
        {
            var maps = new ShadeCalibration();
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode))
            {
                maps.ReadFromFile(reader);
                // Requires the reader to stop exactly at the end, so a reader that stops early or
                // a writer that adds trailing bytes fails the test.
                Assert.Equal(data.Length, reader.BaseStream.Position);
            }
            return maps;
        }

        [Fact]
        public void WriteToFileThenReadFromFileGivesBackAllFiveGuidesAndTheFits()
        {
            // Calibration (0, 1, 2) comes from the table, which fills all five guides, so every
            // block of the format is exercised.
            ShadeCalibration maps = ShadeMatcher.GetShadeMaps(0, 1, 2).ShadeMaps;

            ShadeCalibration read = Read(Write(maps));

            Assert.Equal(Describe(maps), Describe(read));
            // The letter survives the round trip: tab "4R2.5" reads back with letter R.
            Assert.Equal(MasterLetter.R, read.MasterShades.Single(s => s.Name == "4R2.5").Letter);
        }

        [Fact]
        public void AStreamOfVersionTwoEndsAfterTheMasterBlock()
        {
            // Calibration 1 is copied with only its classical guide, master guide and fits,
            // leaving the three Ivoclar guides null as a version 2 stream requires.
            ShadeCalibration legacy = ShadeMatcher.GetShadeMaps(1, 0, 0).ShadeMaps;
            var maps = new ShadeCalibration { VitaClassicShades = legacy.VitaClassicShades, MasterShades = legacy.MasterShades, MasterLightnessFit = legacy.MasterLightnessFit, ChromaLinefits = legacy.ChromaLinefits };
            byte[] data = Write(maps);
            // Writes 2 over the four bytes at offset 4, which this test treats as the stream's
            // version number.
            BitConverter.GetBytes(2).CopyTo(data, 4);

            // The three Ivoclar flags that a version 4 stream ends with are not in a version 2 one.
            ShadeCalibration read = Read(data.Take(data.Length - 3).ToArray());

            // Both sides print "none" for the three Ivoclar guides, so equality shows that the
            // shortened stream parsed completely.
            Assert.Equal(Describe(maps), Describe(read));
        }

        [Fact]
        public void AMasterShadeTakesItsLetterFromItsName()
        {
            // With no letter given, the letter is read from the name: "3L1.5" gives L.
            Assert.Equal(MasterLetter.L, new MasterShade(new ShadeCalibrationSample("3L1.5", Vector3d.Zero)).Letter);
            // A given letter that disagrees with the name (R for an M tab) throws.
            Assert.Throws<ArgumentException>(() => new MasterShade("3M2", Vector3d.Zero, MasterLetter.R));
            // A name whose letter is not L, M or R throws.
            Assert.Throws<ArgumentException>(() => new MasterShade(new ShadeCalibrationSample("0X1", Vector3d.Zero)));
        }

        [Fact]
        public void CombinedMasterLetterFlagsDoNotHoldAThirdLetter()
        {
            // The flags are separate bits, so combining L and M never reads as containing R.
            Assert.False((MasterLetterFlags.L | MasterLetterFlags.M).HasFlag(MasterLetterFlags.R));
        }

        [Fact]
        public void ShadeMapsCarriedWithAModelAsBinaryDataComeBackTheSame()
        {
            ShadeCalibration maps = ShadeMatcher.GetShadeMaps(2, 0, 0).ShadeMaps;
            var sent = new TSysObjectColorToShadeMaps();
            sent.FromModelAttachedObject(new ColorToShadeMaps(maps));

            var received = new TSysObjectColorToShadeMaps();
            // The stream from GetBinaryData is passed straight to SetBinaryData, just as the host
            // passes it.
            received.SetBinaryData(sent.GetBinaryData());

            Assert.Equal(Describe(maps), Describe(((ColorToShadeMaps)received.ToModelAttachedObject()).ShadeMaps));
        }

        [Theory]
        [InlineData(7)]
        [InlineData(null)]
        public void ShadeMapsCarriedWithAModelAsXmlComeBackTheSame(int? key)
        {
            ShadeCalibration maps = ShadeMatcher.GetShadeMaps(0, 1, 2).ShadeMaps;
            var sent = new TSysObjectColorToShadeMaps();
            sent.FromModelAttachedObject(new ColorToShadeMaps(maps));
            // Key 7 or null is written. The receiver starts with key 3, so the assert below shows
            // that reading replaces the key, including with null when no key was written.
            sent.SetKey(key);
            var document = new XmlDocument();
            XmlNode node = document.AppendChild(document.CreateElement("Object"));
            // No formatter is passed; the XML round trip works without one.
            sent.WriteToXml(node, null);

            var received = new TSysObjectColorToShadeMaps();
            received.SetKey(3);
            received.ReadFromXml(node, null);

            Assert.Equal(key, received.GetKey());
            Assert.Equal(Describe(maps), Describe(((ColorToShadeMaps)received.ToModelAttachedObject()).ShadeMaps));
        }
    }
}
