/*
 * Immutable key of three integers that compares by value, so a dictionary finds an entry from any
 * key object with the same three numbers; the setters are private and only the constructor assigns
 * them.
 */
namespace LanlaZa.ShadeMeasurement
{
    public class ShadeMapKey
    {
        private int _scannerType;
        private int _colorCalibrationVersion;
        private int _modelColoringAlgorithmVersion;

        public ShadeMapKey(int scannerType, int colorCalibrationVersion, int modelColoringAlgorithmVersion)
        {
            ScannerType = scannerType;
            ColorCalibrationVersion = colorCalibrationVersion;
            ModelColoringAlgorithmVersion = modelColoringAlgorithmVersion;
        }


        public int ScannerType
        {
            get
            {
                return _scannerType;
            }
            private set
            {
                _scannerType = value;
            }
        }

        public int ColorCalibrationVersion
        {
            get
            {
                return _colorCalibrationVersion;
            }
            private set
            {
                _colorCalibrationVersion = value;
            }
        }

        public int ModelColoringAlgorithmVersion
        {
            get
            {
                return _modelColoringAlgorithmVersion;
            }
            private set
            {
                _modelColoringAlgorithmVersion = value;
            }
        }


        /// <summary>
        /// Expects a non-null other; the public override checks for null before calling it.
        /// </summary>
        protected bool Equals(ShadeMapKey other)
        {
            return ScannerType == other.ScannerType && ColorCalibrationVersion == other.ColorCalibrationVersion && ModelColoringAlgorithmVersion == other.ModelColoringAlgorithmVersion;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Comparing exact runtime types means an instance of a derived class never equals a
            // plain ShadeMapKey, even with equal numbers.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ShadeMapKey)obj);
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing. Example for (1, 2, 3): 1*397 = 397, ^2 gives
            // 399; 399*397 = 158403, ^3 gives 158400.
            unchecked
            {
                int hashCode = ScannerType;
                hashCode = (hashCode * 397) ^ ColorCalibrationVersion;
                hashCode = (hashCode * 397) ^ ModelColoringAlgorithmVersion;
                return hashCode;
            }
        }
    }
}
