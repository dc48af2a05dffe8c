/*
 * Holds a shade calibration made of several optional sample arrays, a lightness line fit and a set
 * of line fits keyed by chroma, and serialises it to a binary stream. WriteToFile writes a random
 * int and the version number. Then, for each array, it writes a presence flag, a length and each
 * sample, and the master block also carries the fits. ReadFromFile must consume fields in exactly
 * that order. It reads the three Ivoclar Vivadent arrays only when the stored version exceeds 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.DataStructures;

namespace LanlaZa.ShadeMeasurement
{
    public class ShadeCalibration
    {
        /// <summary>
        /// Version number of calibration file.
        /// </summary>

        #region Classes

        public const int Version = 4;
        public ShadeCalibrationSample[] VitaClassicShades { get; set; }

        public MasterShade[] MasterShades { get; set; }
        public Linefit MasterLightnessFit{ get; set; }

        public ShadeCalibrationSample[] IvoclarVivadentIPS { get; set; }
        public ShadeCalibrationSample[] IvoclarVivadentChromascop { get; set; }
        public ShadeCalibrationSample[] IvoclarVivadentAtoD { get; set; }
        /// <summary>
        /// Starts empty so a calibration with master shades but no chroma fits still writes a zero
        /// count. Reading replaces it with a new dictionary.
        /// </summary>
        public Dictionary<double, Linefit> ChromaLinefits = new Dictionary<double, Linefit>();


        #endregion

        #region Read/Write file

        public void WriteToFile(BinaryWriter writer)
        {
            var random = new System.Random();
            // The leading value has no meaning for reading, because ReadFromFile reads these four
            // bytes and discards them.
            writer.Write(random.Next(int.MinValue, int.MaxValue));

            // The reader compares this number against 2 to decide whether the Ivoclar Vivadent
            // blocks follow.
            writer.Write(Version);
           

            // A null array writes only a false flag. An empty array writes true and a length of 0,
            // so null and empty stay distinct after a round trip.
            bool hasVita = VitaClassicShades != null;
            writer.Write(hasVita);

            if (hasVita)
            {
                writer.Write(VitaClassicShades.Length);
                Array.ForEach(VitaClassicShades, s => s.WriteToFile(writer));
            }

            bool hasMaster = MasterShades != null;
            writer.Write(hasMaster);

            if (hasMaster)
            {
                writer.Write(MasterShades.Length);
                // Each MasterShade writes its base fields followed by its letter string, so the
                // reader must create MasterShade instances here and not base samples.
                Array.ForEach(MasterShades, s => s.WriteToFile(writer));

                // MasterLightnessFit must be set whenever MasterShades is, because it is
                // dereferenced here.
                writer.Write(MasterLightnessFit.Intersect);
                writer.Write(MasterLightnessFit.Slope);
                // The count tells the reader how many triples of key, intercept and slope follow.
                // Each entry takes three doubles, so two fits take 48 bytes.
                writer.Write(ChromaLinefits.Count);

                foreach (KeyValuePair<double, Linefit> kvp in ChromaLinefits)
                {
                    writer.Write(kvp.Key);
                    writer.Write(kvp.Value.Intersect);
                    writer.Write(kvp.Value.Slope);
                }
            }

            bool hasIvoclarVivadentIPS = IvoclarVivadentIPS != null;
            writer.Write(hasIvoclarVivadentIPS);

            if (hasIvoclarVivadentIPS)
            {
                writer.Write(IvoclarVivadentIPS.Length);
                Array.ForEach(IvoclarVivadentIPS, s => s.WriteToFile(writer));
            }

            // AtoD is written before Chromascop even though it is declared after it. ReadFromFile
            // follows the same order, and changing one side alone would misalign the stream.
            bool hasIvoclarVivadentAtoD = IvoclarVivadentAtoD != null;
            writer.Write(hasIvoclarVivadentAtoD);

            if (hasIvoclarVivadentAtoD)
            {
                writer.Write(IvoclarVivadentAtoD.Length);
                Array.ForEach(IvoclarVivadentAtoD, s => s.WriteToFile(writer));
            }

            bool hasIvoclarVivadentChromascop = IvoclarVivadentChromascop != null;
            writer.Write(hasIvoclarVivadentChromascop);

            if (hasIvoclarVivadentChromascop)
            {
                writer.Write(IvoclarVivadentChromascop.Length);
                Array.ForEach(IvoclarVivadentChromascop, s => s.WriteToFile(writer));
            }
        }

        public void ReadFromFile(BinaryReader reader)
        {
            
            // Consumes the random int written first.
            reader.ReadInt32();

            // Files with version 2 or lower end after the master block.
            var ver = reader.ReadInt32();

            
          
            // When a flag is false, the matching property keeps the value it had before this call
            // and is not set to null.
            if (reader.ReadBoolean())
            {
                var count = reader.ReadInt32();
                VitaClassicShades = new ShadeCalibrationSample[count];
                for (int index = 0; index < count; index++)
                {
                    var temp = new ShadeCalibrationSample();
                    temp.ReadFromFile(reader);
                    VitaClassicShades[index] = temp;
                }
            }

            if (reader.ReadBoolean())
            {
                var count = reader.ReadInt32();
                MasterShades = new MasterShade[count];
                for (int index = 0; index < count; index++)
                {
                    var temp = new MasterShade();
                    temp.ReadFromFile(reader);
                    MasterShades[index] = temp;
                }
                // C# evaluates arguments left to right, so the first double read becomes the
                // intercept and the second the slope, matching the write order.
                MasterLightnessFit = new Linefit(reader.ReadDouble(), reader.ReadDouble());

                // Existing fits are discarded rather than merged, and Add throws if the stream
                // holds a duplicate key.
                ChromaLinefits = new Dictionary<double, Linefit>();
                int nrItems = reader.ReadInt32();
                for (int i = 0; i < nrItems; i++)
                {
                    ChromaLinefits.Add(reader.ReadDouble(), new Linefit(reader.ReadDouble(), reader.ReadDouble()));
                }
            }

            // For older files the three Ivoclar Vivadent arrays are left untouched.
            if (ver > 2)
            {
                if (reader.ReadBoolean())
                {
                    var count = reader.ReadInt32();
                    IvoclarVivadentIPS = new ShadeCalibrationSample[count];
                    for (int index = 0; index < count; index++)
                    {
                        var temp = new ShadeCalibrationSample();
                        temp.ReadFromFile(reader);
                        IvoclarVivadentIPS[index] = temp;
                    }
                }

                if (reader.ReadBoolean())
                {
                    var count = reader.ReadInt32();
                    // AtoD is read before Chromascop, mirroring WriteToFile.
                    IvoclarVivadentAtoD = new ShadeCalibrationSample[count];
                    for (int index = 0; index < count; index++)
                    {
                        var temp = new ShadeCalibrationSample();
                        temp.ReadFromFile(reader);
                        IvoclarVivadentAtoD[index] = temp;
                    }
                }

                if (reader.ReadBoolean())
                {
                    var count = reader.ReadInt32();
                    IvoclarVivadentChromascop = new ShadeCalibrationSample[count];
                    for (int index = 0; index < count; index++)
                    {
                        var temp = new ShadeCalibrationSample();
                        temp.ReadFromFile(reader);
                        IvoclarVivadentChromascop[index] = temp;
                    }
                }
            }
        }

        #endregion
    }
}
