/*
 * Extends a calibration sample with a master letter, which is checked against or parsed from the
 * sample name. When serialising, the letter is written as a string after the base fields and read
 * back in the same order.
 */
using System;
using System.IO;
using System.Linq;

using LanlaZa.Maths.LinearAlgebra;


namespace LanlaZa.ShadeMeasurement
{
    #region MasterShade

    public sealed class MasterShade : ShadeCalibrationSample
    {
        public MasterShade(string name, Vector3d labValue, MasterLetter letter) : base(name, labValue)
        {
            // The letter's text must appear somewhere in the name, or ArgumentException is thrown.
            if (!name.Contains(letter.ToString()))
                throw new ArgumentException();
            Letter = letter;
        }

        public MasterShade(ShadeCalibrationSample shade) : base(shade.Name, shade.LabValue)
        {
            // The letter comes from the name's second character, so a name shorter than two
            // characters throws, and Enum.Parse throws if that character matches no MasterLetter.
            Letter = (MasterLetter)Enum.Parse(typeof(MasterLetter), shade.Name[1].ToString());
        }

        /// <summary>
        /// Leaves every field unset until ReadFromFile fills it.
        /// </summary>
        public MasterShade()
        {
        }

        public MasterLetter Letter { get; private set; }

        #region Read/Write file

        internal override void WriteToFile(BinaryWriter writer)
        {
            base.WriteToFile(writer);

            writer.Write(Letter.ToString());
        }

        internal override void ReadFromFile(BinaryReader reader)
        {
            base.ReadFromFile(reader);

            Letter = (MasterLetter)Enum.Parse(typeof(MasterLetter), reader.ReadString());
        }

        #endregion
    }
    #endregion
}
