// Stand-in for the outside library LanlaZa.Maths.LinearAlgebra: only the vector and matrix
// members that the shade measurement library calls, doing the real arithmetic.
using System;

namespace LanlaZa.Maths.LinearAlgebra
{
    public struct Vector3d
    {
        public static readonly Vector3d Zero = new Vector3d(0, 0, 0);
        public static readonly Vector3d XAxis = new Vector3d(1, 0, 0);

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public double this[int axis]
        {
            get { return axis == 0 ? X : axis == 1 ? Y : axis == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(axis)); }
            set
            {
                switch (axis)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    case 2: Z = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(axis));
                }
            }
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator /(Vector3d v, double d) => new Vector3d(v.X / d, v.Y / d, v.Z / d);

        /// <summary>Dot product.</summary>
        public double FZ(Vector3d other) => X * other.X + Y * other.Y + Z * other.Z;

        /// <summary>Length.</summary>
        public double KZ() => Math.Sqrt(FZ(this));

        public Vector3f ToVector3f() => new Vector3f((float)X, (float)Y, (float)Z);

        /// <summary>
        /// True when every component differs by at most the tolerance, scaled by the larger
        /// magnitude of the two vectors when that is above 1.
        /// </summary>
        public bool EqualWithTolerancesScaled(Vector3d other, double tolerance)
        {
            double scale = Math.Max(1, Math.Max(KZ(), other.KZ()));
            Vector3d difference = this - other;
            return Math.Abs(difference.X) <= tolerance * scale && Math.Abs(difference.Y) <= tolerance * scale && Math.Abs(difference.Z) <= tolerance * scale;
        }
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public Vector3d ToVector3d() => new Vector3d(X, Y, Z);

        /// <summary>Dot product.</summary>
        public double Multiply(Vector3d other) => ToVector3d().FZ(other);

        /// <summary>True when any component is NaN: an invalid measurement.</summary>
        public bool VJ() => float.IsNaN(X) || float.IsNaN(Y) || float.IsNaN(Z);
    }

    public struct Vector4f
    {
        public Vector4f(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float W { get; }
    }

    public sealed class Matrix3x3d
    {
        private readonly Vector3d[] _rows;

        private Matrix3x3d(Vector3d row0, Vector3d row1, Vector3d row2)
        {
            _rows = new[] { row0, row1, row2 };
        }

        /// <summary>Builds the matrix from its rows.</summary>
        public static Matrix3x3d PJ(Vector3d row0, Vector3d row1, Vector3d row2) => new Matrix3x3d(row0, row1, row2);

        /// <summary>Matrix times vector.</summary>
        public Vector3d PZ(Vector3d v) => new Vector3d(_rows[0].FZ(v), _rows[1].FZ(v), _rows[2].FZ(v));

        /// <summary>Inverse, from the adjugate over the determinant.</summary>
        public Matrix3x3d JZ()
        {
            Func<int, int, double> m = (row, column) => _rows[row][column];
            Func<int, int, double> cofactor = (row, column) =>
                m((row + 1) % 3, (column + 1) % 3) * m((row + 2) % 3, (column + 2) % 3) -
                m((row + 1) % 3, (column + 2) % 3) * m((row + 2) % 3, (column + 1) % 3);
            double determinant = m(0, 0) * cofactor(0, 0) + m(0, 1) * cofactor(0, 1) + m(0, 2) * cofactor(0, 2);
            Func<int, Vector3d> inverseRow = row => new Vector3d(cofactor(0, row), cofactor(1, row), cofactor(2, row)) / determinant;
            return new Matrix3x3d(inverseRow(0), inverseRow(1), inverseRow(2));
        }
    }

    public sealed class MatrixAffine4x4d
    {
        private readonly Matrix3x3d _linear;
        private readonly Vector3d _translation;

        public MatrixAffine4x4d(Matrix3x3d linear, Vector3d translation)
        {
            _linear = linear;
            _translation = translation;
        }

        public Vector3d Transform(Vector3d point) => _linear.PZ(point) + _translation;
    }
}
