using System;
using System.Collections.Generic;
using System.Globalization;
using LanlaZa.Maths.LinearAlgebra;
using LanlaZa.ShadeMeasurement;

// Matches one measured colour against the shade guides, doing the host's part:
// ShadeMatch R G B [system] [calibration scanner algorithm]
// R G B are linear 0-255 channels; system is VitaClassical (the default), Vita3DMaster,
// IvoclarVivadentChromascop or IvoclarVivadentAtoD; the calibration is 0 0 0 by default.
if (args.Length != 3 && args.Length != 4 && args.Length != 7)
{
	Console.Error.WriteLine("usage: ShadeMatch R G B [system] [calibration scanner algorithm]");
	return 2;
}

Func<int, float> number = index => float.Parse(args[index], CultureInfo.InvariantCulture);
Func<int, int> whole = index => args.Length > 4 ? int.Parse(args[index], CultureInfo.InvariantCulture) : 0;
var color = new Vector3f(number(0), number(1), number(2));
string system = args.Length > 3 ? args[3] : ShadeMatcher.VitaClassicalSystemName;
int calibration = whole(4);
int scanner = whole(5);
int algorithm = whole(6);

ColorToShadeMaps maps = ShadeMatcher.GetShadeMaps(calibration, scanner, algorithm);
if (maps == null)
	return 1;

// The host streams the maps attached to the model, then rebuilds them on arrival.
var sent = new TSysObjectColorToShadeMaps();
sent.FromModelAttachedObject(maps);
var received = new TSysObjectColorToShadeMaps();
received.SetBinaryData(sent.GetBinaryData());
var arrived = (ColorToShadeMaps)received.ToModelAttachedObject();

var measurement = new VitaShadeMeasurement();
measurement.Shades = ShadeMatcher.MatchShades(color, system, arrived.ShadeMaps, new List<Vector3d>(), new List<double>());
foreach (ShadeUI shade in measurement.Shades)
	Console.WriteLine("{0} {1} {2}", shade.ShadeCode, shade.ShadeTab, shade.Value.ToString(CultureInfo.InvariantCulture));
return 0;
