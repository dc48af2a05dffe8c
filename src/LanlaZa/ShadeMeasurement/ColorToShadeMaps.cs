/*
 * Holds one ShadeCalibration and a name as an object attached to a model. Clone wraps the same
 * calibration reference in a new instance, and Transform does nothing.
 */
using LanlaZa.Geometry3D.DataStructures.Meshes;
using LanlaZa.Maths.LinearAlgebra;

namespace LanlaZa.ShadeMeasurement
{
	public class ColorToShadeMaps : ModelAttachedObject, IModelAttachedObject, ITransformationTreeBranch
	{
		private ShadeCalibration _shadeMaps;
		private string _name;

		/// <inheritdoc />
		public ColorToShadeMaps(ShadeCalibration shadeMaps)
		{
			ShadeMaps = shadeMaps;
		}

		/// <inheritdoc />
		public ColorToShadeMaps()
		{
		}

		public ShadeCalibration ShadeMaps
		{
			get => this._shadeMaps;
			set => this._shadeMaps = value;
		}

		public string Name
		{
			get => this._name;
			set => this._name = value;
		}

		/// <inheritdoc />
		public override object Clone()
		{
			// Only the calibration reference is passed on, so the clone shares it and its Name
			// starts unset.
			return new ColorToShadeMaps(ShadeMaps);
		}

		/// <inheritdoc />
		public void Transform(MatrixAffine4x4d trans)
		{
		}
	}
}
