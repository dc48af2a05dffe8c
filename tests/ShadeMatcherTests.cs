using System.Collections.Generic;
using System.Linq;
using A;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.ShadeMeasurement;
using Xunit;

namespace LanlaZa.ShadeMeasurement.Tests
{
    public class ShadeMatcherTests
    {
        [Fact]
        public void MatchShadesFindsTheClassicalTabAndAMasterTabOnALegacyCalibration()
        {
            ShadeCalibration maps = ShadeMatcher.GetShadeMaps(0, 0, 0).ShadeMaps;

            List<ShadeUI> results = ShadeMatcher.MatchShades(new Vector3f(125, 83, 48), ShadeMatcher.VitaClassicalSystemName, maps, new List<Vector3d>(), new List<double>()).ToList();

            Assert.Equal(2, results.Count);
            Assert.Equal(("VitaClassical", "A3", 1f), (results[0].ShadeCode, results[0].ShadeTab, results[0].Value));
            Assert.Equal("Vita3DMaster", results[1].ShadeCode);
            Assert.Contains(maps.MasterShades, shade => shade.Name == results[1].ShadeTab);
        }
    }
}
