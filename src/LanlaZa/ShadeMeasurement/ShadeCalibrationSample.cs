using System.IO;

using LanlaZa.Maths.LinearAlgebra;


namespace LanlaZa.ShadeMeasurement
{
    /// <summary>
    /// Base calibration class that has lab value an name of calibration.
    /// Methods to create a masured shade based on RGB meassured values.
    /// </summary>
    public class ShadeCalibrationSample
    {
        public ShadeCalibrationSample(string name, Vector3d labValue)
        {
            Name = name;
            LabValue = labValue;
        }

        public ShadeCalibrationSample()
        {
        }

        /// <summary>
        /// Method to convert from a 0 to 255 RGB meassured value to a Shade.
        /// </summary>
        /// <param name="rgb"></param>
        /// <returns></returns>
        internal ShadeMatcher.ShadeCandidate GetShadeFromMasurement(Vector3d rgb)
        {
            // The measured colour goes to Lab, relative to this sample's own Lab value.
            Vector3d lab = ShadeMatcher.RgbToLab(rgb) - LabValue;
           
            return new ShadeMatcher.ShadeCandidate(this, lab);
        }

        #region image analyze properties

        public string Name { get; private set; }

        public Vector3d LabValue { get; private set; }

        #endregion

        #region Read/Write file

        internal virtual void WriteToFile(BinaryWriter writer)
        {
            writer.Write(LabValue.X);
            writer.Write(LabValue.Y);
            writer.Write(LabValue.Z);

            // The name is stored as its char count then each char, not as a length-prefixed
            // string, so ReadFromFile must read it the same way.
            writer.Write(Name.Length);

            foreach (char c in Name)
            {
                writer.Write(c);
            }
        }

        internal virtual void ReadFromFile(BinaryReader reader)
        {
           
            LabValue = new Vector3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());

            var nameCount = reader.ReadInt32();

            // Reads exactly nameCount chars; a stream holding fewer returns a shorter name.
            Name = new string(reader.ReadChars(nameCount));

        }

        #endregion
    }
}
