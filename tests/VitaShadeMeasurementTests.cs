/*
 * Tests VitaShadeMeasurement: property change events carrying the field, the annotation colour
 * rules, the tooth number limit, Clone, Transform and GetNormal. The two private interfaces exist
 * only to satisfy BaseObjectTracker's type constraints. GetNormal is checked against trackers
 * built from facet centres and normals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LanlaZa.Geometry3D.DataStructures.Meshes;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.PropertyChangedNotification;
using LanlaZa.ShadeMeasurement;
using Xunit;

namespace LanlaZa.ShadeMeasurement.Tests
{
    public class VitaShadeMeasurementTests
    {
        private interface IVertex : IVertexReadOnly
        {
        }

        private interface IFacet : IFacetReadOnly
        {
        }

        [Fact]
        public void ChangesAreReportedByPropertyName()
        {
            var measurement = new VitaShadeMeasurement();
            var changes = new List<PropertyChangedEventArgs>();
            measurement.PropertyChanged += (sender, e) => changes.Add(e);

            // Each setter raises one event named after its property. The explicit
            // RaisePropertyChanged adds a fifth event, and its arguments carry the typed field.
            measurement.IsMain = true;
            measurement.Visible = true;
            measurement.Position = new Vector3f(1, 2, 3);
            measurement.Shades = new[] { new ShadeUI("A3", 1, "VitaClassical") };
            measurement.RaisePropertyChanged(VitaShadeMeasurementField.Shades);

            Assert.Equal(new[] { "IsMain", "Visible", "Position", "Shades", "Shades" }, changes.Select(e => e.PropertyName));
            Assert.Equal(VitaShadeMeasurementField.Shades, ((PropertyChangedEventArgsGeneric<VitaShadeMeasurementField>)changes.Last()).Field);
        }

        [Fact]
        public void TheAnnotationColourShowsToothNumberStumpAndMain()
        {
            // Main and stump with no tooth number gives red; a tooth number of 8 changes it to
            // green; a tooth shade that is main gives blue; clearing main gives grey.
            var measurement = new VitaShadeMeasurement { IsMain = true, ShadeType = ShadeType.StumpShade };
            Assert.Equal(VitaColors.VitaColorRed, measurement.AnnotationColorVector3F);
            measurement.ToothNumberUNN = 8;
            Assert.Equal(VitaColors.VitaColorGreen, measurement.AnnotationColorVector3F);
            measurement.ShadeType = ShadeType.ToothShade;
            Assert.Equal(VitaColors.VitaColorBlue, measurement.AnnotationColorVector3F);
            measurement.IsMain = false;
            Assert.Equal(VitaColors.VitaColorGrey, measurement.AnnotationColorVector3F);
        }

        [Fact]
        public void AToothNumberAboveThirtyTwoIsRejected()
        {
            var measurement = new VitaShadeMeasurement { ToothNumberUNN = 32 };

            // 33 throws and leaves the earlier 32 in place.
            Assert.Throws<ArgumentException>(() => measurement.ToothNumberUNN = 33);
            Assert.Equal(32, measurement.ToothNumberUNN);
        }

        [Fact]
        public void CloneCopiesTheMeasurementWithItsOwnShadeList()
        {
            var shades = new List<ShadeUI> { new ShadeUI("2M2", 1, "Vita3DMaster") };
            var original = new VitaShadeMeasurement { Name = "Tooth 8", Visible = true, Position = new Vector3f(1, 2, 3), Radius = 0.5f, Shades = shades, ShadeType = ShadeType.StumpShade, ToothNumberUNN = 8, IsMain = true };

            var copy = (VitaShadeMeasurement)original.Clone();

            Assert.Equal(("Tooth 8", true, new Vector3f(1, 2, 3), 0.5f, ShadeType.StumpShade, (int?)8, true), (copy.Name, copy.Visible, copy.Position, copy.Radius, copy.ShadeType, copy.ToothNumberUNN, copy.IsMain));
            // The shades are equal one by one but held in a new list, so changing the copy's list
            // leaves the original's alone.
            Assert.Equal(shades, copy.Shades);
            Assert.NotSame(original.Shades, copy.Shades);
        }

        [Fact]
        public void TransformMovesThePosition()
        {
            var measurement = new VitaShadeMeasurement { Position = new Vector3f(1, 0, 0) };
            // The rows map (1, 0, 0) to (0, 1, 0); adding the translation (1, 2, 3) gives (1, 3,
            // 3).
            var quarterTurnAboutZ = Matrix3x3d.PJ(new Vector3d(0, -1, 0), new Vector3d(1, 0, 0), new Vector3d(0, 0, 1));

            measurement.Transform(new MatrixAffine4x4d(quarterTurnAboutZ, new Vector3d(1, 2, 3)));

            Assert.Equal(new Vector3f(1, 3, 3), measurement.Position);
        }

        [Fact]
        public void GetNormalIsTheMeanFacetNormalWithinTheRadiusOrTheXAxisWhereTheyCancelOrNoneLiesWithin()
        {
            var centres = new[] { new Vector3f(0, 0, 0), new Vector3f(0.5f, 0, 0), new Vector3f(0, 0.5f, 0), new Vector3f(3, 0, 0) };
            // Radius 1 around the origin takes in the first three centres but not (3, 0, 0).
            var measurement = new VitaShadeMeasurement { Position = new Vector3f(0, 0, 0), Radius = 1 };

            var model = new BaseObjectTracker<IVertex, IFacet>(centres, new[] { new Vector3f(0, 0, 1), new Vector3f(0, 1, 0), new Vector3f(0, 1, 0), new Vector3f(1, 0, 0) });
            Vector3d normal = measurement.GetNormal(model);
            // The three normals (0,0,1), (0,1,0) and (0,1,0) average to (0, 2/3, 1/3); the mean is
            // not rescaled to unit length.
            Assert.True(normal.EqualWithTolerancesScaled(new Vector3d(0, 2.0 / 3, 1.0 / 3), 1e-9));

            // The three normals within the radius sum to zero, so the X axis is returned instead.
            // The next assert shows that a position with no facet centre in range also gives the X
            // axis.
            var cancelling = new BaseObjectTracker<IVertex, IFacet>(centres, new[] { new Vector3f(0, 1, 0), new Vector3f(0, -0.5f, 0.8660254f), new Vector3f(0, -0.5f, -0.8660254f), new Vector3f(0, -1, 0) });
            Assert.Equal(Vector3d.XAxis, measurement.GetNormal(cancelling));
            Assert.Equal(Vector3d.XAxis, new VitaShadeMeasurement { Position = new Vector3f(9, 9, 9), Radius = 1 }.GetNormal(model));
        }
    }
}
