/*
 * Models shade measurement points on a mesh. ShadeUI pairs a tab and value with an optional code
 * and colour vectors. VitaColors holds fixed colours, and VitaShadeMeasurement stores a position,
 * radius, tooth number, shade type and a list of shades. Setters of IsMain, Visible, Position and
 * Shades raise PropertyChanged, and the annotation colour follows from the tooth number, type and
 * IsMain. Transform moves the position by an affine matrix. GetNormal averages the normals of
 * facets within the radius of the position and returns the X axis when that average is zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LanlaZa.Geometry3D.DataStructures.Meshes;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.PropertyChangedNotification;

namespace LanlaZa.ShadeMeasurement {

	/// <summary>
	/// Equality and hashing use only ShadeTab and Value, so entries that differ only in ShadeCode
	/// or the colour vectors count as equal, for example in hash sets or Distinct.
	/// </summary>
	public sealed class ShadeUI
	{
		public readonly string ShadeTab;
		public string ShadeCode;
		public readonly float Value;
		public Vector3d MasterDLADjustedColorRGBVector3d;
		public Vector3d DLAdjustedColorRGBVector3d;

		/// <inheritdoc />
		public ShadeUI(string shadeTab, float value, string shadeCode = null)
		{
			ShadeTab = shadeTab;
			Value = value;
			ShadeCode = shadeCode;
		}

		private bool Equals(ShadeUI other)
		{
			// The static string.Equals accepts null tabs. float.Equals treats NaN as equal to NaN,
			// which keeps Equals consistent with GetHashCode.
			return string.Equals(ShadeTab, other.ShadeTab) && Value.Equals(other.Value);
		}

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The class is sealed, so this only rejects objects that are not ShadeUI.
			if (obj.GetType() != this.GetType()) return false;
			return Equals((ShadeUI)obj);
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			unchecked
			{
				// unchecked lets the multiply by 397 wrap instead of throwing in a checked build;
				// a null tab contributes 0.
				return ((ShadeTab != null ? ShadeTab.GetHashCode() : 0) * 397) ^ Value.GetHashCode();
			}
		}
	}

	public static class VitaColors
	{
		/// <summary>
		/// Components are in the 0 to 1 range, and each Vector4F field repeats its Vector3f colour
		/// with alpha 1.
		/// </summary>
		public static Vector3f VitaColorGreen = new Vector3f(0.623f, 0.788f, 0.314f);
		public static Vector4f VitaColorGreenVector4F = new Vector4f(0.623f, 0.788f, 0.314f, 1f);
		public static Vector3f VitaColorGrey = new Vector3f(0.891f, 0.891f, 0.891f);
		public static Vector4f VitaColorGreyVector4F = new Vector4f(0.891f, 0.891f, 0.891f, 1f);
		public static Vector3f VitaColorBlue = new Vector3f(0.239f, 0.674f, 0.819f);
		public static Vector4f VitaColorBlueVector4F = new Vector4f(0.239f, 0.674f, 0.819f, 1f);
		public static Vector3f VitaColorWhite = new Vector3f(1f, 1f, 1f);
		public static Vector3f VitaColorRed = new Vector3f(1f, 0f, 0f);
		public static Vector4f VitaColorRedVector4F = new Vector4f(1f, 0f, 0f, 1f);
	}

	public class VitaShadeMeasurement : ModelAttachedObject, IModelAttachedObject, ITransformationTreeBranch, INotifyPropertyChanged
	{
		#region Private Fields

		private ShadeType _shadeType;
		private int? _toothNumberUnn;
		/// <summary>
		/// Starts empty; the Shades setter always replaces it with a fresh list.
		/// </summary>
		private List<ShadeUI> _shades = new List<ShadeUI>();
		private float _radius;
		private Vector3f _position;
		private bool _isMain;
		private Vector3d _normalCached;

		#endregion

		#region Constructors

		/// <inheritdoc />
		public VitaShadeMeasurement()
		{
			// New measurements start hidden under a fixed default name.
			Name = "ShadeMeasurement";
			Visible = false;
		}

		/// <inheritdoc />
		public VitaShadeMeasurement(VitaShadeMeasurement orig)
		{
			Name = orig.Name;
			Visible = orig.Visible;
			Position = orig.Position;
			Radius = orig.Radius;
			// ToList copies the list, but both measurements still share the same ShadeUI objects.
			Shades = orig.Shades;
			NormalCached = orig.NormalCached;
			ShadeType = orig.ShadeType;
			ToothNumberUNN = orig.ToothNumberUNN;
			IsMain = orig.IsMain;
		}

		#endregion

		#region Public Properties

		public string Name
		{
			get => base.Name;
			set => base.Name = value;
		}

		public ShadeType ShadeType
		{
			get => this._shadeType;
			set => this._shadeType = value;
		}

		public int? ToothNumberUNN
		{
			get => this._toothNumberUnn;
			set
			{
				// Only an upper bound is enforced: null, zero and negative values pass, while 33
				// throws. Lifted comparison with null is false, which lets null through.
				if (value > 32)
					throw new ArgumentException("Value can't be greater then 32");
				else
					this._toothNumberUnn = value;
			}
		}

		public bool IsMain
		{
			get => this._isMain;
			set
			{
				this._isMain = value;
				// Resolves to the private string overload. Radius, ShadeType, ToothNumberUNN and
				// NormalCached raise no event when set.
				RaisePropertyChanged("IsMain");
			}
		}

		public bool Visible
		{
			get => base.Visible;
			set
			{
				base.Visible = value;
				RaisePropertyChanged("Visible");
			}
		}

		public Vector3f Position
		{
			get => this._position;
			set
			{
				this._position = value;
				RaisePropertyChanged("Position");
			}
		}

		public float Radius
		{
			get => this._radius;
			set => this._radius = value;
		}

		public Vector3f AnnotationColorVector3F
		{
			get
			{
				// Checks run in order, so a stump shade with no tooth number is still red. With a
				// tooth number, stump shades are green, and otherwise the main measurement is blue
				// and the rest grey.
				if (!ToothNumberUNN.HasValue)
					return VitaColors.VitaColorRed;
				if (ShadeType == ShadeType.StumpShade)
					return VitaColors.VitaColorGreen;

				return IsMain ? VitaColors.VitaColorBlue : VitaColors.VitaColorGrey;
			}
		}

		public IEnumerable<ShadeUI> Shades
		{
			get => _shades;
			set
			{
				// A null value makes ToList throw ArgumentNullException before any event is
				// raised.
				_shades = value.ToList();
				RaisePropertyChanged("Shades");
			}
		}

		public Vector3d NormalCached
		{
			get => this._normalCached;
			set => this._normalCached = value;
		}

		#endregion

		#region IModelAttachedObject worker methods

		/// <summary>
		/// Return a clone of the instance, and not attached to a model.
		/// It's remarkably difficult to create a proper, immutable clone, since cloning doesn't use the constructor.
		/// Many classes need their fields to be readonly, and can't be left back in construction state.
		/// </summary>
		public override object Clone()
		{
			// Goes through the copy constructor so every property setter runs, raising events on
			// the new instance.
			return new VitaShadeMeasurement(this);
		}

		#endregion

		#region Publics Event Handler

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Unlike the private overload, the event arguments carry an enum field rather than a
		/// property name.
		/// </summary>
		public void RaisePropertyChanged(VitaShadeMeasurementField vitaShadeMeasurementField)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgsGeneric<VitaShadeMeasurementField>(vitaShadeMeasurementField));
		}

		private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
		}

		#endregion

		#region Protected helpers

		private void RaisePropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> propertyExpression)
		{
			// The body must be a member access such as () => Radius, which gives "Radius"; any
			// other body makes the as cast null and Member throws NullReferenceException.
			var name = (propertyExpression.Body as System.Linq.Expressions.MemberExpression).Member.Name;
			RaisePropertyChanged(name);
		}

		#endregion

		/// <inheritdoc />
		public void Transform(MatrixAffine4x4d mTrans)
		{
			// The position is widened to double for the matrix, which may include translation,
			// then narrowed back to float.
			this.Position = mTrans.Transform(this.Position.ToVector3d()).ToVector3f();
		}

		public Vector3d GetNormal<T0, T1>(BaseObjectTracker<T0, T1> vitaModel)
			where T0 : IVertexReadOnly
			where T1 : IFacetReadOnly
		{
			Vector3d result;
			// The returned facet list is discarded; only the mean normal is used.
			GetFacetsInContourProviderReference(this.Position, this.Radius, vitaModel, out result);

			// No facets in range, or normals that cancel out, leave a zero mean, so a fixed axis
			// is returned instead.
			if (result.EqualWithTolerancesScaled(Vector3d.Zero, 1e-11))
				return Vector3d.XAxis ;

			return result;
		}

		// returns list of facet indices found inside the sphere
		public static IEnumerable<int> GetFacetsInContourProviderReference<T0, T1>(
			Vector3f point,
			float radius,
			BaseObjectTracker<T0, T1> vitaModel,
			out Vector3d foundMeanNormal)
			where T0 : IVertexReadOnly
			where T1 : IFacetReadOnly
		{
			// The search fills result; found keeps the same indices for the second pass after the
			// lock is released.
			var result = new List<int>();
			var found = new List<int>();

			foundMeanNormal = Vector3d.Zero;

			// The read lock covers both the sphere search and the normal lookups, so indices and
			// normals come from one state of the mesh.
			using (vitaModel.GetReadLock())
			{
				vitaModel.FacetSearchReadOnly.GetPointsInSphere(point, radius, result);
				foreach (var index in result)
				{
					foundMeanNormal += vitaModel.GetNormalAt(index).ToVector3d();
					found.Add(index);
				}
			}

			// With no facets found the mean stays the zero vector.
			if (found.Count > 0)
				foundMeanNormal = foundMeanNormal / found.Count;
			// The mean is not normalised, so the threshold applies to a raw product. With mean
			// (0,0,0.5), a facet normal (0,0,-1) gives -0.5 and is dropped, while (1,0,0) gives 0
			// and is kept. ToList runs the filter while the lock is held.
			var meanNormal = foundMeanNormal;
			// Take the most directed facets, reading their normals under the read lock
			using (vitaModel.GetReadLock())
				return found.Where(index => vitaModel.GetNormalAt(index).Multiply(meanNormal) > -0.2).ToList();
		}
	}
}
