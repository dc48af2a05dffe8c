/*
 * Turns a measured RGB colour into dental shade-tab results. RgbToLab and LabToLch place the
 * colour in CIE Lab and LCh. RankShades orders the tabs of a calibration by the distance each
 * ShadeCalibrationSample reports, and ShadeCandidate.ToResult turns the nearest tab into a ShadeUI
 * with a confidence. The calibration comes from GetShadeMaps, which reads either the static
 * LegacyShadeMaps tables, keyed by calibration version alone, or the resource-built
 * GeneratedShadeMaps, keyed by scanner type, calibration version and algorithm version.
 * MatchShades takes that ShadeCalibration plus reference colours, derives a 3D-Master name from
 * fitted lightness and chroma lines in Get3DMasterShadeName, and yields results for the requested
 * system, with LabToRgb giving each result its sRGB display colour on a 0 to 1 scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaZa.Maths.LinearAlgebra;

using LanlaZa;
// Short names for the rows of the legacy data tables below.
using JYZ = LanlaZa.ShadeMeasurement.ShadeCalibrationSample;
using ZYZ = LanlaZa.ShadeMeasurement.MasterShade;
using AYZ = LanlaZa.ShadeMeasurement.Linefit;

namespace LanlaZa.ShadeMeasurement
{
    /// <summary>
    /// All members are static, so every caller shares LegacyShadeMaps and the one lazily built
    /// GeneratedShadeMaps instance.
    /// </summary>
    public static class ShadeMatcher
	{
        /// <summary>
        /// MatchShades compares its shadeSystem argument with these names in a case-sensitive
        /// switch and also writes them into each ShadeUI it builds. Any string other than the
        /// 3D-Master, Chromascop and AtoD names takes the default path that returns the classical
        /// result, and that includes VitaClassical.
        /// </summary>
        public const string VitaClassicalSystemName = "VitaClassical";
        public const string Vita3DMasterSystemName = "Vita3DMaster";
        public const string IvoclarVivadentIpsSystemName = "IvoclarVivadentIPS";
        public const string IvoclarVivadentAtoDSystemName = "IvoclarVivadentAtoD";
        public const string IvoclarVivadentChromascopSystemName = "IvoclarVivadentChromascop";
        public const int DefaultThreshold = 30;
        /// <summary>
        /// Built on first use, because building the maps from the ColorToShadeMapsTable resource
        /// may be costly; Lazy makes the build thread-safe and runs it once.
        /// </summary>
        private static Lazy<Dictionary<ShadeMapKey, ShadeTabSystemSet>> GeneratedShadeMaps = new Lazy<Dictionary<ShadeMapKey, ShadeTabSystemSet>>(delegate()
        {
            // LoadFromResource has to run before ColorToShadeMapsDictionary is read. If it throws,
            // Lazy in its default thread-safe mode caches the exception and rethrows it on every
            // later access to Value, so every generated-map lookup fails, not just the first one.
            ColorToShadeMapsTable builder = new ColorToShadeMapsTable();
            builder.LoadFromResource();
            return builder.ColorToShadeMapsDictionary;
        });
        /// <summary>
        /// Built-in calibrations for versions 0, 1 and 2, used when GetShadeMaps takes the legacy
        /// branch. Each entry holds 16 Vita classical tabs, 16 IPS tabs that reuse the classical
        /// Lab values in the same order under repeated ND names, and 29 3D-Master tabs with their
        /// letters. Each entry also holds one lightness line fit and eleven chroma line fits keyed
        /// 0 to 5 in half steps. The Chromascop and AtoD tables are not set here, so MatchShades
        /// yields nothing for those systems on a legacy calibration unless ShadeCalibration fills
        /// them itself.
        /// </summary>
        private static readonly Dictionary<int, ShadeCalibration> LegacyShadeMaps = new Dictionary<int, ShadeCalibration>
		{
			
			{
				0, new ShadeCalibration
				{
                    VitaClassicShades = new JYZ[]
                    {
                        new JYZ("A1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71127E2, 0.391E1, 0.16184E2)),
                        new JYZ("A2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69397E2, 0.5091E1, 0.1994E2)),
                        new JYZ("A3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65814E2, 0.6422E1, 0.22723E2)),
                        new JYZ("A3.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63247E2, 0.8102E1, 0.24882E2)),
                        new JYZ("A4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.58646E2, 0.9603E1, 0.2499E2)),
                        new JYZ("B1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69883E2, 0.2884E1, 0.14871E2)),
                        new JYZ("B2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69717E2, 0.4538E1, 0.19953E2)),
                        new JYZ("B3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66315E2, 0.5792E1, 0.24181E2)),
                        new JYZ("B4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6368E2, 0.6712E1, 0.27001E2)),
                        new JYZ("C1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65481E2, 0.4769E1, 0.15717E2)),
                        new JYZ("C2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62919E2, 0.6157E1, 0.19646E2)),
                        new JYZ("C3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.59716E2, 0.7066E1, 0.21018E2)),
                        new JYZ("C4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.54559E2, 0.9397E1, 0.21787E2)),
                        new JYZ("D2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62993E2, 0.5826E1, 0.16266E2)),
                        new JYZ("D3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62657E2, 0.6836E1, 0.19019E2)),
                        new JYZ("D4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6248E2, 0.5881E1, 0.22644E2))
                    },
                    IvoclarVivadentIPS = new JYZ[]
                    {
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71127E2, 0.391E1, 0.16184E2)),
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69397E2, 0.5091E1, 0.1994E2)),
                        new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65814E2, 0.6422E1, 0.22723E2)),
                        new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63247E2, 0.8102E1, 0.24882E2)),
                        new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.58646E2, 0.9603E1, 0.2499E2)),
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69883E2, 0.2884E1, 0.14871E2)),
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69717E2, 0.4538E1, 0.19953E2)),
                        new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66315E2, 0.5792E1, 0.24181E2)),
                        new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6368E2, 0.6712E1, 0.27001E2)),
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65481E2, 0.4769E1, 0.15717E2)),
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62919E2, 0.6157E1, 0.19646E2)),
                        new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.59716E2, 0.7066E1, 0.21018E2)),
                        new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.54559E2, 0.9397E1, 0.21787E2)),
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62993E2, 0.5826E1, 0.16266E2)),
                        new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62657E2, 0.6836E1, 0.19019E2)),
                        new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6248E2, 0.5881E1, 0.22644E2)),
                    },
                    MasterShades = new ZYZ[]
                    {
                        new ZYZ("0M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.77523E2, 0.3337E1, 0.8178E1), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("0M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.75306E2, 0.3048E1, 0.92E1), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("0M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.75973E2, 0.2887E1, 0.10543E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("1M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.7163E2, 0.3857E1, 0.13199E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("1M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.72785E2, 0.3257E1, 0.19177E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.68828E2, 0.3877E1, 0.17417E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("2L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69228E2, 0.4149E1, 0.22245E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("2M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.68788E2, 0.4593E1, 0.14662E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.68995E2, 0.4758E1, 0.19297E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69341E2, 0.5178E1, 0.25357E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6852E2, 0.5219E1, 0.16496E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("2R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67984E2, 0.5786E1, 0.22753E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("3L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6248E2, 0.64E1, 0.1998E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("3L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63961E2, 0.684E1, 0.25502E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("3M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63437E2, 0.6709E1, 0.15596E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64471E2, 0.6719E1, 0.21188E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64723E2, 0.7173E1, 0.28025E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6281E2, 0.699E1, 0.17015E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("3R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63854E2, 0.8445E1, 0.25454E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("4L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.59589E2, 0.8058E1, 0.20475E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("4L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.5928E2, 0.882E1, 0.26272E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("4M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.58493E2, 0.8629E1, 0.1636E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.59236E2, 0.899E1, 0.22608E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.59713E2, 0.9846E1, 0.30027E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.59711E2, 0.917E1, 0.18871E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("4R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.59539E2, 0.10321E2, 0.25318E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("5M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.5362E2, 0.10748E2, 0.17953E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("5M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.55254E2, 0.12277E2, 0.257E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("5M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.56517E2, 0.12952E2, 0.32176E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                    },
                    MasterLightnessFit = new AYZ(0.76577E2, -0.4367E1),
                    ChromaLinefits = new Dictionary<double, AYZ>
				    {
					    { 0, new AYZ(0.772E1, 0.1049E1) },
					    { 0.5, new AYZ(0.7885E1, 0.3375E1) },
					    { 1, new AYZ(0.805E1, 0.5701E1) },
					    { 1.5, new AYZ(0.8897E1, 0.5502E1) },
					    { 2, new AYZ(0.9745E1, 0.5302E1) },
					    { 2.5, new AYZ(0.1015E2, 0.5734E1) },
					    { 3, new AYZ(0.10556E2, 0.6165E1) },
					    { 3.5, new AYZ(0.11174E2, 0.6307E1) },
					    { 4, new AYZ(0.11792E2, 0.6448E1) },
					    { 4.5, new AYZ(0.13031E2, 0.6664E1) },
					    { 5, new AYZ(0.1427E2, 0.688E1) }
				    }
				}
			},
			{
				1, new ShadeCalibration
				{
                    VitaClassicShades = new JYZ[]
				    {
					    new JYZ("A1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.74727E2, 0.2256E1, 0.1698E2)),
					    new JYZ("A2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.72324E2, 0.3701E1, 0.20559E2)),
					    new JYZ("A3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69641E2, 0.454E1, 0.23625E2)),
					    new JYZ("A3.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66888E2, 0.5633E1, 0.25722E2)),
					    new JYZ("A4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.61854E2, 0.7154E1, 0.25796E2)),
					    new JYZ("B1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.7307E2, 0.1654E1, 0.157E2)),
					    new JYZ("B2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.72894E2, 0.2742E1, 0.20717E2)),
					    new JYZ("B3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69853E2, 0.404E1, 0.25317E2)),
					    new JYZ("B4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67274E2, 0.4796E1, 0.27861E2)),
					    new JYZ("C1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.68812E2, 0.2887E1, 0.16627E2)),
					    new JYZ("C2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66269E2, 0.4147E1, 0.20528E2)),
					    new JYZ("C3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6365E2, 0.4769E1, 0.22035E2)),
					    new JYZ("C4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.58757E2, 0.6884E1, 0.2311E2)),
					    new JYZ("D2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66968E2, 0.395E1, 0.17044E2)),
					    new JYZ("D3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66706E2, 0.4254E1, 0.20022E2)),
					    new JYZ("D4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65561E2, 0.3972E1, 0.23357E2))
				    },
                    IvoclarVivadentIPS = new JYZ[]
                    {
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.74727E2, 0.2256E1, 0.1698E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.72324E2, 0.3701E1, 0.20559E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69641E2, 0.454E1, 0.23625E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66888E2, 0.5633E1, 0.25722E2)),
					    new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.61854E2, 0.7154E1, 0.25796E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.7307E2, 0.1654E1, 0.157E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.72894E2, 0.2742E1, 0.20717E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69853E2, 0.404E1, 0.25317E2)),
					    new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67274E2, 0.4796E1, 0.27861E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.68812E2, 0.2887E1, 0.16627E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66269E2, 0.4147E1, 0.20528E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6365E2, 0.4769E1, 0.22035E2)),
					    new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.58757E2, 0.6884E1, 0.2311E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66968E2, 0.395E1, 0.17044E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66706E2, 0.4254E1, 0.20022E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65561E2, 0.3972E1, 0.23357E2))
                    },
                    MasterShades = new ZYZ[]
                    {
                        new ZYZ("0M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.80621E2, 0.1664E1, 0.8484E1), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("0M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.78772E2, 0.1575E1, 0.9773E1), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("0M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.79444E2, 0.1575E1, 0.11107E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("1M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.75206E2, 0.2104E1, 0.14211E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("1M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.76162E2, 0.2012E1, 0.19942E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71887E2, 0.208E1, 0.18204E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("2L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.7256E2, 0.2487E1, 0.23186E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("2M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71886E2, 0.2817E1, 0.15502E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71978E2, 0.3063E1, 0.19914E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.72296E2, 0.3378E1, 0.25922E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71559E2, 0.3668E1, 0.17364E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("2R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71941E2, 0.3732E1, 0.23808E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("3L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66355E2, 0.406E1, 0.21326E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("3L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66835E2, 0.5013E1, 0.26447E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("3M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67068E2, 0.4557E1, 0.16541E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67297E2, 0.4948E1, 0.22203E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.68E2, 0.5714E1, 0.28813E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66472E2, 0.5009E1, 0.18161E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("3R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66556E2, 0.6531E1, 0.26402E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("4L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63301E2, 0.5695E1, 0.21645E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("4L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63011E2, 0.6053E1, 0.27281E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("4M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62124E2, 0.6255E1, 0.17982E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62499E2, 0.6763E1, 0.23669E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.62976E2, 0.7795E1, 0.30956E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63008E2, 0.6979E1, 0.20039E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("4R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63179E2, 0.8107E1, 0.2653E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("5M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.57307E2, 0.8189E1, 0.189E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("5M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.5884E2, 0.9721E1, 0.26811E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("5M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60182E2, 0.1006E2, 0.3316E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                    },
                    MasterLightnessFit = new AYZ(0.79866E2, -0.422E1),
                    ChromaLinefits = new Dictionary<double, AYZ>
				    {
					    { 0, new AYZ(0.7348E1, 0.1286E1) },
					    { 0.5, new AYZ(0.8019E1, 0.3482E1) },
					    { 1, new AYZ(0.8689E1, 0.5677E1) },
					    { 1.5, new AYZ(0.9434E1, 0.5483E1) },
					    { 2, new AYZ(0.1018E2, 0.5289E1) },
					    { 2.5, new AYZ(0.10508E2, 0.5766E1) },
					    { 3, new AYZ(0.10836E2, 0.6243E1) },
					    { 3.5, new AYZ(0.11578E2, 0.6303E1) },
					    { 4, new AYZ(0.1232E2, 0.6362E1) },
					    { 4.5, new AYZ(0.13094E2, 0.6695E1) },
					    { 5, new AYZ(0.13868E2, 0.7027E1) }
				    }
				}
			},
			{
				2, new ShadeCalibration
				{
                    VitaClassicShades = new JYZ[]
				    {
					    new JYZ("A1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.72589E2, 0.2692E1, 0.16553E2)),
					    new JYZ("A2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.70743E2, 0.4159E1, 0.20161E2)),
					    new JYZ("A3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67336E2, 0.4825E1, 0.22564E2)),
					    new JYZ("A3.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64852E2, 0.6258E1, 0.24238E2)),
					    new JYZ("A4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60201E2, 0.7591E1, 0.23662E2)),
					    new JYZ("B1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71387E2, 0.1389E1, 0.15267E2)),
					    new JYZ("B2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71195E2, 0.3188E1, 0.20542E2)),
					    new JYZ("B3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67809E2, 0.4437E1, 0.24758E2)),
					    new JYZ("B4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65086E2, 0.5079E1, 0.26237E2)),
					    new JYZ("C1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66435E2, 0.3305E1, 0.16114E2)),
					    new JYZ("C2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64206E2, 0.4333E1, 0.19457E2)),
					    new JYZ("C3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.61138E2, 0.5167E1, 0.19988E2)),
					    new JYZ("C4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.57079E2, 0.721E1, 0.21099E2)),
					    new JYZ("D2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64951E2, 0.4312E1, 0.15533E2)),
					    new JYZ("D3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63771E2, 0.5008E1, 0.18121E2)),
					    new JYZ("D4", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63024E2, 0.4772E1, 0.21339E2))
				    },
                    IvoclarVivadentIPS = new JYZ[]
                    {
                        new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.72589E2, 0.2692E1, 0.16553E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.70743E2, 0.4159E1, 0.20161E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67336E2, 0.4825E1, 0.22564E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64852E2, 0.6258E1, 0.24238E2)),
					    new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60201E2, 0.7591E1, 0.23662E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71387E2, 0.1389E1, 0.15267E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.71195E2, 0.3188E1, 0.20542E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.67809E2, 0.4437E1, 0.24758E2)),
					    new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65086E2, 0.5079E1, 0.26237E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.66435E2, 0.3305E1, 0.16114E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64206E2, 0.4333E1, 0.19457E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.61138E2, 0.5167E1, 0.19988E2)),
					    new JYZ("ND3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.57079E2, 0.721E1, 0.21099E2)),
					    new JYZ("ND1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64951E2, 0.4312E1, 0.15533E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63771E2, 0.5008E1, 0.18121E2)),
					    new JYZ("ND2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63024E2, 0.4772E1, 0.21339E2))
                    },
                    MasterShades = new ZYZ[]
                    {
                        new ZYZ("0M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.79601E2, 0.090E1, 0.866E1), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("0M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.77213E2, 0.1543E1, 0.9338E1), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("0M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.78264E2, 0.808E0, 0.10769E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("1M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.73505E2, 0.2047E1, 0.1342E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("1M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.74841E2, 0.1838E1, 0.19888E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69825E2, 0.2386E1, 0.17647E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("2L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.70059E2, 0.2956E1, 0.2255E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("2M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69736E2, 0.3409E1, 0.14483E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.7023E2, 0.3413E1, 0.19454E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69999E2, 0.3699E1, 0.25424E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("2R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69948E2, 0.3207E1, 0.16628E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("2R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.69713E2, 0.4064E1, 0.23138E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("3L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64214E2, 0.4792E1, 0.19430E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("3L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6512E2, 0.4985E1, 0.24688E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("3M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64724E2, 0.4191E1, 0.15464E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.6531E2, 0.5013E1, 0.20709E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.65835E2, 0.5398E1, 0.26964E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("3R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.63994E2, 0.537E1, 0.16541E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("3R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.64826E2, 0.6502E1, 0.24553E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("4L1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60721E2, 0.6143E1, 0.19353E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("4L2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60425E2, 0.6888E1, 0.25073E2), LanlaZa.ShadeMeasurement.MasterLetter.L),
                        new ZYZ("4M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.59998E2, 0.6329E1, 0.15646E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60795E2, 0.7106E1, 0.21714E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60914E2, 0.7859E1, 0.28262E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("4R1.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60657E2, 0.7469E1, 0.17899E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("4R2.5", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.60969E2, 0.8414E1, 0.24407E2), LanlaZa.ShadeMeasurement.MasterLetter.R),
                        new ZYZ("5M1", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.55221E2, 0.8353E1, 0.1731E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("5M2", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.57142E2, 0.96E1, 0.24352E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                        new ZYZ("5M3", new LanlaZa.Maths.LinearAlgebra.Vector3d(0.57852E2, 0.10584E2, 0.3016E2), LanlaZa.ShadeMeasurement.MasterLetter.M),
                    },
                    MasterLightnessFit = new AYZ(0.78434E2, -0.4394E1),
                    ChromaLinefits = new Dictionary<double, AYZ>
				    {
					    { 0, new AYZ(0.7564E1, 0.1047E1) },
					    { 0.5, new AYZ(0.7371E1, 0.3722E1) },
					    { 1, new AYZ(0.7178E1, 0.6397E1) },
					    { 1.5, new AYZ(0.8196E1, 0.5936E1) },
					    { 2, new AYZ(0.9213E1, 0.5474E1) },
					    { 2.5, new AYZ(0.958E1, 0.5692E1) },
					    { 3, new AYZ(0.9946E1, 0.5909E1) },
					    { 3.5, new AYZ(0.1026E2, 0.6052E1) },
					    { 4, new AYZ(0.10574E2, 0.6195E1) },
					    { 4.5, new AYZ(0.11808E2, 0.6283E1) },
					    { 5, new AYZ(0.13042E2, 0.6372E1) }
				    }
				}
			}
		};
        /// <summary>
        /// Three weights that sum to 1. MatchShades passes them to FZ together with the per-axis
        /// LCh reference deviation and compares the result with MaxWeightedDeviation.
        /// </summary>
        private static readonly LanlaZa.Maths.LinearAlgebra.Vector3d DeviationWeights = new LanlaZa.Maths.LinearAlgebra.Vector3d(0.475, 0.475, 0.05);
        /// <summary>
        /// A measurement whose FZ value is above 15 ends MatchShades with a single result that has
        /// value -1 and no shade. A value of exactly 15 passes the check.
        /// </summary>
        private const double MaxWeightedDeviation = 15;
        public static readonly double UpperThreshold = 80;
        /// <summary>
        /// Sends a colour through Lab and back. RgbToLab expects channels on a 0 to 255 scale,
        /// while LabToRgb returns sRGB channels clamped to 0 to 1, so the output is on the unit
        /// scale and any out-of-range channel is clipped by that clamp.
        /// </summary>
        public static LanlaZa.Maths.LinearAlgebra.Vector3d ToDisplayRgb(LanlaZa.Maths.LinearAlgebra.Vector3d rgb)
        {
            return LabToRgb(RgbToLab(rgb));
        }
        /// <summary>
        /// GetShadeMaps returns null for a negative version or an unknown key. That case gives (0,
        /// 0, 0), the same value an unknown shade name gives, so the colour alone does not tell the
        /// two cases apart.
        /// </summary>
        public static LanlaZa.Maths.LinearAlgebra.Vector3d GetShadeRgb(string shadeName, int calibrationVersion, int scannerType, int algorithmVersion)
        {
            ColorToShadeMaps shadeMapsHolder = GetShadeMaps(calibrationVersion, scannerType, algorithmVersion);
            if (shadeMapsHolder != null)
            {
                return GetShadeRgb(shadeName, shadeMapsHolder.ShadeMaps);
            }
            return new LanlaZa.Maths.LinearAlgebra.Vector3d(0, 0, 0);
        }
        /// <summary>
        /// Searches the 3D-Master tabs first and the Vita classical tabs second, matching names
        /// with an ordinal, case-sensitive Equals. The IPS, Chromascop and AtoD tables are not
        /// searched, so a name such as ND1 gives (0, 0, 0). A null calibration, a null name or no
        /// match also give (0, 0, 0). A match is converted with LabToRgb, so its channels are on
        /// the 0 to 1 scale.
        /// </summary>
        public static LanlaZa.Maths.LinearAlgebra.Vector3d GetShadeRgb(string shadeName, ShadeCalibration shadeMaps)
        {
            if (shadeMaps != null)
            {
                ShadeCalibrationSample shade = null;
                if (shadeMaps.MasterShades != null)
                {
                    // MasterShade is assignable to ShadeCalibrationSample, so both searches can
                    // share the one variable. FirstOrDefault keeps the first tab with the name.
                    shade = shadeMaps.MasterShades.FirstOrDefault(delegate(MasterShade candidate)
                    {
                        return candidate.Name.Equals(shadeName);
                    });
                }
                if ((shade == null) && (shadeMaps.VitaClassicShades != null))
                {
                    shade = shadeMaps.VitaClassicShades.FirstOrDefault(delegate(ShadeCalibrationSample candidate)
                    {
                        return candidate.Name.Equals(shadeName);
                    });
                }
                if (shade != null)
                {
                    return LabToRgb(shade.LabValue);
                }
            }
            return new LanlaZa.Maths.LinearAlgebra.Vector3d(0, 0, 0);
        }
        /// <summary>
        /// Chooses the calibration store. A negative version is rejected at once. A positive
        /// scanner type together with an algorithm version above 1 uses the generated maps, and
        /// every other combination uses LegacyShadeMaps keyed only by calibration version. For
        /// example (calibrationVersion 2, scannerType 0, algorithmVersion 5) reads legacy entry 2,
        /// while (2, 3, 2) needs a generated key for scanner 3. Unknown keys are passed to VY.HJ
        /// and give null.
        /// </summary>
        public static ColorToShadeMaps GetShadeMaps(int calibrationVersion, int scannerType, int algorithmVersion)
        {
            if (calibrationVersion < 0)
            {
                return null;
            }
            if ((scannerType > 0) && (algorithmVersion > 1))
            {
                // ShadeMapKey takes scanner type first, then calibration version, then algorithm
                // version. The lookup below and IsCalibrationSupported use the same order.
                if (!GeneratedShadeMaps.Value.ContainsKey(new ShadeMapKey(scannerType, calibrationVersion, algorithmVersion)))
                {
                    VY.HJ("Unknown color calibration kit version, or scannerType, or modelColoringAlgoritmVersion", null, VY.LY.Error, null);
                    return null;
                }
                // Each required shade system must be present in the generated map, or the lookup
                // gives null and Shades throws NullReferenceException.
                ShadeCalibration shadeMaps = new ShadeCalibration();
                // Builds a new ShadeCalibration on every call from the generated entry. Each
                // system is taken from the first description whose TabSystem matches, and ToArray
                // gives the calibration its own arrays rather than the descriptions' sequences.
                List<ShadeTabDescription> shadeTabSystems = GeneratedShadeMaps.Value[new ShadeMapKey(scannerType, calibrationVersion, algorithmVersion)].ShadeTabSystems;
                shadeMaps.VitaClassicShades = shadeTabSystems.FirstOrDefault(delegate(ShadeTabDescription system)
                {
                    return system.TabSystem == LanlaZa.ShadeMeasurement.ShadeTabSystem.VitaClassical;
                }).Shades.ToArray();
                // The 3D-Master description also carries the line fits. The as-cast yields null
                // when a description is found but is not a MasterShadeTabSystem, and the next
                // statement then fails just as it would for a missing system.
                MasterShadeTabSystem masterSystem = shadeTabSystems.FirstOrDefault(delegate(ShadeTabDescription system)
                {
                    return system.TabSystem == LanlaZa.ShadeMeasurement.ShadeTabSystem.VitaLinearguide3DMASTER;
                }) as MasterShadeTabSystem;
                // Each generic sample is wrapped in a MasterShade, so that Get3DMasterShadeName
                // can cast candidate shades to MasterShade and read their Letter.
                shadeMaps.MasterShades = masterSystem.Shades.Select(delegate(ShadeCalibrationSample shade)
                {
                    return new MasterShade(shade);
                }).ToArray();
                // Get3DMasterShadeName uses these two fits. It indexes the chroma map by whole
                // lightness values from 0 to 5, and a missing key throws KeyNotFoundException
                // there.
                shadeMaps.ChromaLinefits = masterSystem.MasterChromaFitMap;
                shadeMaps.MasterLightnessFit = masterSystem.MasterLightnessFit;
                shadeMaps.IvoclarVivadentIPS = shadeTabSystems.FirstOrDefault(delegate(ShadeTabDescription system)
                {
                    return system.TabSystem == LanlaZa.ShadeMeasurement.ShadeTabSystem.IvoclarVivadentIPS;
                }).Shades.ToArray();
                shadeMaps.IvoclarVivadentChromascop = shadeTabSystems.FirstOrDefault(delegate(ShadeTabDescription system)
                {
                    return system.TabSystem == LanlaZa.ShadeMeasurement.ShadeTabSystem.IvoclarVivadentChromascop;
                }).Shades.ToArray();
                shadeMaps.IvoclarVivadentAtoD = shadeTabSystems.FirstOrDefault(delegate(ShadeTabDescription system)
                {
                    return system.TabSystem == LanlaZa.ShadeMeasurement.ShadeTabSystem.IvoclarVivadentAtoD;
                }).Shades.ToArray();
                return new ColorToShadeMaps(shadeMaps);
            }
            else
            {
                // The legacy branch ignores scanner type and algorithm version entirely.
                if (!LegacyShadeMaps.ContainsKey(calibrationVersion))
                {
                    VY.HJ("Unknown color calibration kit version", null, VY.LY.Error, null);
                    return null;
                }
                // The static table entry itself is handed to ColorToShadeMaps; the generated
                // branch builds a new calibration instead. Every legacy lookup for a version
                // therefore starts from the same ShadeCalibration instance.
                return new ColorToShadeMaps(LegacyShadeMaps[calibrationVersion]);
            }
        }

        /// <summary>
        /// This is an iterator method, so nothing runs until the caller enumerates, and exceptions
        /// such as a missing tab or a null IPS table surface during enumeration. Value carries a
        /// status or a confidence: -2 when VJ reports true for the colour, -1 when the reference
        /// deviation is too large, and 0 when the nearest tab is at least 10 away. Otherwise it is
        /// the ToResult confidence, or 1 for a derived 3D-Master name. Stump requests yield only
        /// the IPS result; the 3D-Master, Chromascop and AtoD systems yield at most one result; any
        /// other system yields a classical or 0M result followed by the master result.
        /// </summary>
        public static IEnumerable<ShadeUI> MatchShades(LanlaZa.Maths.LinearAlgebra.Vector3f color, string shadeSystem,
            ShadeCalibration shadeMaps, List<LanlaZa.Maths.LinearAlgebra.Vector3d> referenceColors, List<double> referenceWeights,
            LanlaZa.ShadeMeasurement.ShadeType shadeType = LanlaZa.ShadeMeasurement.ShadeType.ToothShade)
        {
            // This check comes before any conversion, so such a colour never reaches RgbToLab or
            // the reference check. The single result has an empty name and no system.
            if (color.VJ())
            {
                yield return new ShadeUI("", -2, null);
                yield break;
            }

            ShadeCandidate bestCandidate = null;
            ShadeUI masterResult = null;
            // The Lab value gives the display RGB of every result, and the LCh value feeds the
            // 3D-Master name and the reference deviation. Tab ranking itself starts from the RGB
            // passed to GetShadeFromMasurement.
            LanlaZa.Maths.LinearAlgebra.Vector3d measuredLab = RgbToLab(color.ToVector3d());
            LanlaZa.Maths.LinearAlgebra.Vector3d measuredLch = LabToLch(measuredLab);
            if (shadeMaps.VitaClassicShades != null)
            {
                // Only the nearest classical tab is kept, and First throws
                // InvalidOperationException if the array is empty. The classical result is built
                // later, and only on the default path.
                bestCandidate = RankShades(color.ToVector3d(), shadeMaps.VitaClassicShades).First();
            }

            if (shadeMaps.MasterShades != null)
            {
                // The nearest master tab goes to Get3DMasterShadeName, which rejects it beyond
                // distance 10. When no name can be derived, this tab becomes the result directly.
                ShadeCandidate bestMasterCandidate = RankShades(color.ToVector3d(), shadeMaps.MasterShades).First();

                string masterName = Get3DMasterShadeName(bestMasterCandidate, measuredLch, shadeMaps);
                // The reference check runs only when MasterShades is present, so a calibration
                // without 3D-Master tabs skips it. The name is computed first, so an exception
                // from Get3DMasterShadeName is raised even for a measurement this check would
                // reject.
                LanlaZa.Maths.LinearAlgebra.Vector3d referenceDeviation = ComputeWeightedDeviation(measuredLch, referenceColors, referenceWeights);
                if (DeviationWeights.FZ(referenceDeviation) > MaxWeightedDeviation)
                {
                    yield return new ShadeUI("", -1, null);
                    yield break;
                }

                // A derived name always gets confidence 1, and the candidate distance only had to
                // be at most 10. Its tab colour comes from the master tab with exactly that name,
                // and First throws if the calibration has no such tab.
                if (masterName != null)
                {
                    masterResult = new ShadeUI(masterName, 1, Vita3DMasterSystemName);
                    masterResult.DLAdjustedColorRGBVector3d = LabToRgb(measuredLab);
                    masterResult.MasterDLADjustedColorRGBVector3d = LabToRgb(shadeMaps.MasterShades.First(delegate(MasterShade shade)
                    {
                        return shade.Name.Equals(masterName);
                    }).LabValue);
                }
                else
                {
                    // This is the fallback when the fitted name is rejected, for instance when
                    // lightness or chroma falls outside the range Get3DMasterShadeName accepts. A
                    // Value of 0 means an empty name or a distance of exactly 10, and in both
                    // cases the tab lookup is skipped.
                    masterResult = bestMasterCandidate.ToResult(Vita3DMasterSystemName);
                    masterResult.DLAdjustedColorRGBVector3d = LabToRgb(measuredLab);
                    if (masterResult.Value != 0f)
                    {
                        masterResult.MasterDLADjustedColorRGBVector3d = LabToRgb(shadeMaps.MasterShades.First(delegate(MasterShade shade)
                        {
                            return shade.Name.Equals(masterResult.ShadeTab);
                        }).LabValue);
                    }
                }
            }
            // Stump requests return before the shadeSystem switch, so shadeSystem has no effect on
            // them and no classical or master result is yielded. The master name and the reference
            // check above have already run by this point.
            if (shadeType == LanlaZa.ShadeMeasurement.ShadeType.StumpShade)
            {
                // Names repeat in the IPS tables, where ND1 covers several tabs in the legacy
                // data. The lookup by ShadeTab therefore takes the first sample with that name,
                // whose Lab value becomes the shown tab colour and may differ from the
                // nearest-ranked sample's.
                ShadeUI stumpResult = RankShades(color.ToVector3d(), shadeMaps.IvoclarVivadentIPS).First().ToResult(IvoclarVivadentIpsSystemName);
                stumpResult.DLAdjustedColorRGBVector3d = LabToRgb(measuredLab);
                if (stumpResult.Value != 0f)
                {
                    stumpResult.MasterDLADjustedColorRGBVector3d = LabToRgb(shadeMaps.IvoclarVivadentIPS.First(delegate(ShadeCalibrationSample shade)
                    {
                        return shade.Name.Equals(stumpResult.ShadeTab);
                    }).LabValue);
                }

                yield return stumpResult;
                yield break;
            }

            // Compared by value against the public system-name constants. A null or unlisted name
            // matches no case and falls through to the classical block below.
            switch (shadeSystem)
            {
                // The 3D-Master request yields only the master result, and yields nothing when
                // MasterShades is null.
                case Vita3DMasterSystemName:
                    if (masterResult != null)
                        yield return masterResult;
                    yield break;
                case IvoclarVivadentChromascopSystemName:
                    // When the calibration has no Chromascop table, the enumeration ends without
                    // yielding anything; the AtoD case below follows the same pattern with its own
                    // table.
                    if (shadeMaps.IvoclarVivadentChromascop != null)
                    {
                        ShadeUI chromascopResult = RankShades(color.ToVector3d(), shadeMaps.IvoclarVivadentChromascop).First().ToResult(IvoclarVivadentChromascopSystemName);
                        chromascopResult.DLAdjustedColorRGBVector3d = LabToRgb(measuredLab);
                        if (chromascopResult.Value != 0f)
                        {
                            chromascopResult.MasterDLADjustedColorRGBVector3d = LabToRgb(shadeMaps.IvoclarVivadentChromascop.First(delegate(ShadeCalibrationSample shade)
                            {
                                return shade.Name.Equals(chromascopResult.ShadeTab);
                            }).LabValue);
                        }

                        yield return chromascopResult;
                    }
                    yield break;
                case IvoclarVivadentAtoDSystemName:
                    if (shadeMaps.IvoclarVivadentAtoD != null)
                    {
                        ShadeUI atoDResult = RankShades(color.ToVector3d(), shadeMaps.IvoclarVivadentAtoD).First().ToResult(IvoclarVivadentAtoDSystemName);
                        atoDResult.DLAdjustedColorRGBVector3d = LabToRgb(measuredLab);
                        if (atoDResult.Value != 0f)
                        {
                            atoDResult.MasterDLADjustedColorRGBVector3d = LabToRgb(shadeMaps.IvoclarVivadentAtoD.First(delegate(ShadeCalibrationSample shade)
                            {
                                return shade.Name.Equals(atoDResult.ShadeTab);
                            }).LabValue);
                        }

                        yield return atoDResult;
                    }
                    yield break;
            }

            // This is the default path, reached for VitaClassical and for any unlisted system
            // name.
            ShadeUI classicResult = null;
            if (bestCandidate != null)
            {
                classicResult = bestCandidate.ToResult(VitaClassicalSystemName);
                classicResult.DLAdjustedColorRGBVector3d = LabToRgb(measuredLab);
                if (classicResult.Value != 0f)
                {
                    classicResult.MasterDLADjustedColorRGBVector3d = LabToRgb(shadeMaps.VitaClassicShades.First(delegate(ShadeCalibrationSample shade)
                    {
                        return shade.Name.Equals(classicResult.ShadeTab);
                    }).LabValue);
                }
            }

            // For the three 0M tabs the master result takes the place of the classical one.
            // Because the block below also yields it, the caller receives the same master ShadeUI
            // object twice. Otherwise the classical result comes first and the master result
            // second.
            if ((masterResult != null) && ((masterResult.ShadeTab == "0M1") || (masterResult.ShadeTab == "0M2") || (masterResult.ShadeTab == "0M3")))
            {
                yield return masterResult;
            }
            else if (classicResult != null)
            {
                yield return classicResult;
            }

            if (masterResult != null)
            {
                yield return masterResult;
            }
        }

        /// <summary>
        /// Returns the highest calibration version for the branch GetShadeMaps would take. The
        /// legacy branch returns 2, the largest LegacyShadeMaps key. The generated branch filters
        /// keys by scanner type only, so the returned version may have no key for the given
        /// algorithm version. If no key has this scanner type, Max over the empty sequence throws
        /// InvalidOperationException. The first call on this branch also builds the generated maps.
        /// </summary>
        public static int GetLatestCalibrationVersion(int algorithmVersion, int scannerType)
        {
            if ((algorithmVersion <= 1) || (scannerType <= 0))
            {
                return LegacyShadeMaps.Keys.Max();
            }
            return GeneratedShadeMaps.Value.Keys.Where(delegate(ShadeMapKey key)
            {
                return key.ScannerType == scannerType;
            }).Max(delegate(ShadeMapKey key)
            {
                return key.ColorCalibrationVersion;
            });
        }
        /// <summary>
        /// Uses the same branch rules and the same key as GetShadeMaps, so true here means
        /// GetShadeMaps will find an entry. It does not check that the generated entry contains
        /// every shade system GetShadeMaps reads.
        /// </summary>
        public static bool IsCalibrationSupported(int calibrationVersion, int scannerType, int algorithmVersion)
        {
            if (calibrationVersion < 0)
            {
                return false;
            }
            if ((scannerType > 0) && (algorithmVersion > 1))
            {
                return GeneratedShadeMaps.Value.ContainsKey(new ShadeMapKey(scannerType, calibrationVersion, algorithmVersion));
            }
            return LegacyShadeMaps.ContainsKey(calibrationVersion);
        }

        /// <summary>
        /// Pairs a calibration tab with its Lab difference from a measurement, as produced by
        /// GetShadeFromMasurement. Distance, derived from that difference, is the sort key in
        /// RankShades and the basis of the confidence in ToResult.
        /// </summary>
        internal sealed class ShadeCandidate
        {
            private ShadeCalibrationSample shade;

            private LanlaZa.Maths.LinearAlgebra.Vector3d labDifference;

            internal ShadeCandidate(ShadeCalibrationSample shade, LanlaZa.Maths.LinearAlgebra.Vector3d labDifference)
            {
                Shade = shade;
                LabDifference = labDifference;
            }

            internal ShadeCalibrationSample Shade
            {
                get
                {
                    return shade;
                }
                private set
                {
                    shade = value;
                }
            }

            internal LanlaZa.Maths.LinearAlgebra.Vector3d LabDifference
            {
                get
                {
                    return labDifference;
                }
                private set
                {
                    labDifference = value;
                }
            }

            /// <summary>
            /// The getter calls KZ each time it is read and caches nothing, so sorting recomputes
            /// it for each comparison.
            /// </summary>
            internal double Distance
            {
                get
                {
                    return LabDifference.KZ();
                }
            }

            /// <summary>
            /// Maps Distance to a confidence. Below 5 it is 1, from 5 to 10 it falls linearly to 0,
            /// and above 10 the result is empty with Value 0 and no system. For example, Distance
            /// 7.5 gives 1 - 2.5 / 5 = 0.5. Distance exactly 10 gives a named result with Value 0,
            /// which callers treat as no match when deciding whether to look up the tab colour.
            /// </summary>
            internal ShadeUI ToResult(string shadeSystem)
            {
                if (Distance > 10)
                {
                    return new ShadeUI("", 0, null);
                }
                double confidence = Distance < 5 ? 1 : 1 - (Distance - 5) / 5;
                // A format with a single placeholder just copies the name, and a null name becomes
                // an empty string.
                return new ShadeUI(string.Format("{0}", Shade.Name), (float)confidence, shadeSystem);
            }

            /// <summary>
            /// Gives a diagnostic form such as "A2 (3.142)". F3 uses the current culture, so the
            /// decimal separator can vary by locale.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0} ({1:F3})", Shade.Name, Distance);
            }
        }

        /// <summary>
        /// Computes, per LCh axis, a weighted average of the absolute differences between the
        /// measurement and each reference colour. For one reference with weight 2 that differs by
        /// (4, 1, 10), the sums are (8, 2, 20), and dividing by 2 gives (4, 1, 10). weights needs
        /// at least as many entries as referenceColors, or the indexer throws
        /// ArgumentOutOfRangeException. Empty lists, or weights that sum to zero, divide by zero
        /// and give NaN or infinity. The hue axis is a plain difference of degrees.
        /// </summary>
        private static LanlaZa.Maths.LinearAlgebra.Vector3d ComputeWeightedDeviation(LanlaZa.Maths.LinearAlgebra.Vector3d measuredLch, List<LanlaZa.Maths.LinearAlgebra.Vector3d> referenceColors, List<double> weights)
        {
            LanlaZa.Maths.LinearAlgebra.Vector3d deviation = LanlaZa.Maths.LinearAlgebra.Vector3d.Zero;
            for (int index = 0; index < referenceColors.Count; index++)
            {
                // References arrive as RGB and go through the same RgbToLab and LabToLch path as
                // the measurement, so both sides are converted the same way.
                LanlaZa.Maths.LinearAlgebra.Vector3d referenceLch = LabToLch(RgbToLab(referenceColors[index]));
                for (int axis = 0; axis < 3; axis++)
                {
                    deviation[axis] += Math.Abs(referenceLch[axis] - measuredLch[axis]) * weights[index];
                }
            }
            // Sums every weight, including entries beyond the number of reference colours.
            double weightSum = weights.Sum();
            for (int axis = 0; axis < 3; axis++)
            {
                deviation[axis] /= weightSum;
            }
            return deviation;
        }

        /// <summary>
        /// Builds a 3D-Master name such as "3M2" or "2L1.5" from fitted lightness and chroma,
        /// rather than taking the nearest tab's name. It returns null when the candidate is too far
        /// away or when either value leaves the supported range. Lightness groups are whole numbers
        /// from 0 to 5. Chroma is whole for groups 0, 1 and 5 and may be a half step for groups 2
        /// to 4. L or R is chosen by hue only at half-step chroma.
        /// </summary>
        private static string Get3DMasterShadeName(ShadeCandidate candidate, LanlaZa.Maths.LinearAlgebra.Vector3d lch, ShadeCalibration shadeMaps)
        {
            MasterShade[] masterShades = shadeMaps.MasterShades;

            // Uses the same cutoff as ShadeCandidate.ToResult, so a name is only derived for a
            // candidate that ToResult would not blank out.
            if (candidate.Distance > 10)
            {
                return null;
            }
            // The candidate's letter is only a starting guess; the steps below may replace it. The
            // cast assumes MasterShades holds MasterShade entries.
            string letter = ((MasterShade)candidate.Shade).Letter.ToString();
            // Maps the measured lightness onto the 3D-Master lightness group scale, then rounds it
            // to a whole group; the result must be a whole or half step or EnsureHalfStep throws
            // ArgumentException. Adding zero turns a minus zero from rounding into zero, which the
            // name format writes as "0", not "-0".
            double lightness = shadeMaps.MasterLightnessFit.GetX(lch.X);
            // Math.Round uses banker's rounding, so a fitted 2.5 becomes 2, 3.5 becomes 4 and 2.6
            // becomes 3.
            lightness = Math.Round(lightness) + 0.0;
            EnsureHalfStep(lightness);
            // Lightness is whole at this point, so the accepted groups are 0 to 5. For example, a
            // fitted 5.6 rounds to 6 and the measurement gets no derived name.
            if ((lightness > 5.5) || (lightness < -0.5))
            {
                return null;
            }
            // The legacy tables hold L and R tabs only in groups 2 to 4, so any other group is
            // forced to M.
            if (letter != "M")
            {
                if ((lightness < 2) || (lightness > 4))
                {
                    letter = "M";
                }
            }
            // Uses the chroma fit stored for the rounded lightness group; ChromaLinefits holds keys
            // 0 to 5 in half steps, so a whole lightness from the range check always finds an entry.
            double chroma = shadeMaps.ChromaLinefits[lightness].GetX(lch.Y);
            // Groups 0, 1 and 5 get whole chroma steps and the other groups get half steps. With a
            // fitted chroma of 2.3, group 1 gives 2 and group 3 gives Round(4.6) / 2 = 2.5. With
            // 2.25 in group 3, banker's rounding turns 4.5 into 4, giving 2.
            if ((lightness == 0) || (lightness == 1) || (lightness == 5))
            {
                chroma = Math.Round(chroma);
            }
            else
            {
                chroma = (Math.Round(2 * chroma) / 2);
            }
            EnsureHalfStep(chroma);
            // Chroma from 0.5 to 3.5 is accepted, and then the edge values are pulled in: 3.5
            // becomes 3 and 0.5 becomes 1, while 0 or 4 reject the name. For example, group 4 with
            // a fitted chroma of 0.2 rounds to 0 and returns null.
            if ((chroma > 3.5) || (chroma < 0.5))
            {
                return null;
            }
            if (chroma == 3.5)
            {
                chroma = 3;
            }
            if (chroma == 0.5)
            {
                chroma = 1;
            }
            // Whole chroma always means M. Half-step chroma, which only groups 2 to 4 can produce,
            // picks L or R below.
            if ((chroma == 1) || (chroma == 2) || (chroma == 3))
            {
                letter = "M";
            }
            else
            {
                // The format writes L or R literally and takes only lightness and chroma.
                // Invariant culture keeps the decimal point, so names such as "3L2.5" match the
                // tab names exactly.
                string leftName = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}L{2:0.#}", lightness, letter, chroma);
                string rightName = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}R{2:0.#}", lightness, letter, chroma);
                // First throws InvalidOperationException if the calibration lacks either tab. The
                // legacy tables hold L and R tabs at chroma 1.5 and 2.5 for groups 2, 3 and 4.
                MasterShade leftShade = masterShades.First(delegate(MasterShade shade)
                { return shade.Name.Equals(leftName); });
                MasterShade rightShade = masterShades.First(delegate(MasterShade shade)
                { return shade.Name.Equals(rightName); });
                // Compares hue angles, the third LCh component in degrees, as a plain absolute
                // difference, and a tie goes to L. For example, a measured hue of 80 against L at
                // 78 and R at 84 gives differences of 2 and 4, so L is chosen.
                if (Math.Abs(lch.Z - LabToLch(leftShade.LabValue).Z) <= Math.Abs(lch.Z - LabToLch(rightShade.LabValue).Z))
                {
                    letter = "L";
                }
                else
                {
                    letter = "R";
                }
            }
            if (letter != "M")
            {
                if ((chroma == 1) || (chroma == 3))
                {
                    letter = "M";
                }
            }

            // Hack
            if (lightness == 1)
            {
                // In group 1 chroma is whole by now, so this turns 3 into 2. The names produced
                // for group 1 are therefore 1M1 and 1M2, the two group-1 tabs in the legacy
                // tables.
                if ((chroma == 3) || (chroma == 2.5))
                {
                    chroma = 2;
                }
            }

            // Builds the final name in the same invariant format as the tab names; for example,
            // lightness 4, letter M and chroma 2 give "4M2". MatchShades then looks up a tab with
            // exactly this name.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}{1}{2:0.#}", lightness, letter, chroma);
        }

        /// <summary>
        /// Accepts only whole numbers and halves. The cast truncates toward zero, so -2.5 leaves
        /// -0.5 and passes, while 2.25 leaves 0.25 and throws ArgumentException with no message.
        /// The callers apply this check after rounding.
        /// </summary>
        private static void EnsureHalfStep(double value)
        {
            double fraction = value - (int)value;
            if ((fraction != 0) && (fraction != 0.5) && (fraction != -0.5))
            {
                throw new System.ArgumentException();
            }
        }

        /// <summary>
        /// Builds a candidate for every tab and sorts by Distance, smallest first. OrderBy is
        /// stable, so equal distances keep table order and the earlier tab wins. The query is lazy:
        /// each enumeration recomputes every candidate, and First still sorts the whole table. A
        /// null shades argument throws ArgumentNullException from Select.
        /// </summary>
        private static IOrderedEnumerable<ShadeCandidate> RankShades(LanlaZa.Maths.LinearAlgebra.Vector3d rgb, IEnumerable<ShadeCalibrationSample> shades)
        {
            return shades.Select(delegate(ShadeCalibrationSample shade)
            { return shade.GetShadeFromMasurement(rgb); }).OrderBy(delegate(ShadeCandidate candidate)
            {
                return candidate.Distance;
            });
        }

        /// <summary>
        /// L is kept, chroma is the length of (a, b), and hue is atan2(b, a) in degrees, from -180
        /// to 180. For a = 3 and b = 4, chroma is 5 and hue is about 53.13 degrees. a = b = 0 gives
        /// chroma 0 and hue 0.
        /// </summary>
        private static LanlaZa.Maths.LinearAlgebra.Vector3d LabToLch(LanlaZa.Maths.LinearAlgebra.Vector3d lab)
        {
            return new LanlaZa.Maths.LinearAlgebra.Vector3d(lab.X, Math.Sqrt(Math.Pow(lab.Y, 2) + Math.Pow(lab.Z, 2)),
                                                                       Math.Atan2(lab.Z, lab.Y) * 360 / (2 * Math.PI));
        }

        /// <summary>
        /// Converts RGB on a 0 to 255 scale to CIE Lab. The channels are divided by 255 and passed
        /// through the matrix with PZ, then divided by the white point and companded. The matrix
        /// rows sum to 0.95047, 1.0000001 and 1.08883, which match the white point's components. If
        /// XYZ equals the white point, every ratio is 1, so L = 116 - 16 = 100 and a and b are 0.
        /// </summary>
        public static LanlaZa.Maths.LinearAlgebra.Vector3d RgbToLab(LanlaZa.Maths.LinearAlgebra.Vector3d rgb)
        {
            LanlaZa.Maths.LinearAlgebra.Matrix3x3d rgbToXyz = LanlaZa.Maths.LinearAlgebra.Matrix3x3d.PJ(
              new LanlaZa.Maths.LinearAlgebra.Vector3d(0.4124564, 0.3575761, 0.1804375),
              new LanlaZa.Maths.LinearAlgebra.Vector3d(0.2126729, 0.7151522, 0.0721750),
              new LanlaZa.Maths.LinearAlgebra.Vector3d(0.0193339, 0.1191920, 0.9503041));
            // Takes the cube root above (6/29)^3, about 0.008856, and uses the straight line
            // (1/3)(29/6)^2 t + 4/29 below it, roughly 7.787 t + 0.1379. Both branches give 6/29
            // at the threshold, so L has no jump for very dark values.
            Func<double, double> labCompand = delegate(double value)
            {
                const double delta = 6.0 / 29;
                return value > Math.Pow(delta, 3) ? Math.Pow(value, 1.0 / 3) : (((1.0 / 3) * Math.Pow(29 / 6.0, 2) * value) + (4.0 / 29));
            };

            LanlaZa.Maths.LinearAlgebra.Vector3d xyz = rgbToXyz.PZ(rgb / 255);
            LanlaZa.Maths.LinearAlgebra.Vector3d whitePoint = new LanlaZa.Maths.LinearAlgebra.Vector3d(95.047, 100.000, 108.883) / 100;
            LanlaZa.Maths.LinearAlgebra.Vector3d companded = new LanlaZa.Maths.LinearAlgebra.Vector3d(labCompand(xyz.X / whitePoint.X), labCompand(xyz.Y / whitePoint.Y), labCompand(xyz.Z / whitePoint.Z));
            // Y = 0 puts f(Y) at the linear branch's value of 4/29, so L = 116 * 4/29 - 16 = 0.
            return new LanlaZa.Maths.LinearAlgebra.Vector3d(116 * companded.Y - 16, 500 * (companded.X - companded.Y), 200 * (companded.Y - companded.Z));
        }

        /// <summary>
        /// Reverses the Lab step of RgbToLab: it rebuilds the f values from L, a and b, expands
        /// them to XYZ relative to the white point, and maps XYZ with the same matrix after JZ. No
        /// gamma or clamping happens here, so channels can fall outside 0 to 1 until LabToRgb
        /// clamps them.
        /// </summary>
        public static LanlaZa.Maths.LinearAlgebra.Vector3d LabToLinearRgb(LanlaZa.Maths.LinearAlgebra.Vector3d lab)
        {
            LanlaZa.Maths.LinearAlgebra.Matrix3x3d rgbToXyz = LanlaZa.Maths.LinearAlgebra.Matrix3x3d.PJ(
              new LanlaZa.Maths.LinearAlgebra.Vector3d(0.4124564, 0.3575761, 0.1804375),
              new LanlaZa.Maths.LinearAlgebra.Vector3d(0.2126729, 0.7151522, 0.0721750),
              new LanlaZa.Maths.LinearAlgebra.Vector3d(0.0193339, 0.1191920, 0.9503041));
            double fy = (lab.X + 16) / 116;
            double fz = fy - lab.Z / 200;
            double fx = fy + lab.Y / 500;
            Func<double, double> labExpand = delegate(double value)
            {
                const double delta = 6.0 / 29;
                // Reverses the compand in RgbToLab: it takes the cube above 6/29 and 3 (6/29)^2 (t
                // - 4/29) below it. L = 0 gives fy = 16/116 = 4/29, so Y comes out exactly 0. L =
                // 100 with a = b = 0 gives fx = fy = fz = 1, so XYZ equals the white point.
                return value > delta ? Math.Pow(value, 3) : 3 * Math.Pow(delta, 2) * (value - (4.0 / 29));
            };
            LanlaZa.Maths.LinearAlgebra.Vector3d whitePoint = new LanlaZa.Maths.LinearAlgebra.Vector3d(95.047, 100.000, 108.883) / 100;
            double x = whitePoint.X * labExpand(fx);
            double y = whitePoint.Y * labExpand(fy);
            double z = whitePoint.Z * labExpand(fz);
            return rgbToXyz.JZ().PZ(new LanlaZa.Maths.LinearAlgebra.Vector3d(x, y, z));
        }

        /// <summary>
        /// Gives display sRGB on a 0 to 1 scale, unlike the 0 to 255 input of RgbToLab. Linear
        /// values from LabToLinearRgb get the sRGB transfer curve and are then clamped. A NaN
        /// channel passes the clamp unchanged, since both comparisons are false.
        /// </summary>
        private static LanlaZa.Maths.LinearAlgebra.Vector3d LabToRgb(LanlaZa.Maths.LinearAlgebra.Vector3d lab)
        {
            Func<double, double> clamp = delegate(double value)
            {
                return value < 0 ? 0 : value > 1 ? 1 : value;
            };
            Func<double, double> gammaCorrect = delegate(double value)
            {
                // Uses the linear segment 12.92 v below 0.0031308 and the power curve above it.
                // For example, linear 0.5 gives 1.055 * 0.5^(1/2.4) - 0.055, about 0.735. Negative
                // linear values stay negative here, and the clamp then turns them into 0.
                return value < 0.0031308 ? 12.92 * value : (1.055 * Math.Pow(value, 1.0 / 2.4)) - 0.055;
            };
            LanlaZa.Maths.LinearAlgebra.Vector3d linearRgb = LabToLinearRgb(lab);
            LanlaZa.Maths.LinearAlgebra.Vector3d rgb = new LanlaZa.Maths.LinearAlgebra.Vector3d(gammaCorrect(linearRgb.X), gammaCorrect(linearRgb.Y), gammaCorrect(linearRgb.Z));
            return new LanlaZa.Maths.LinearAlgebra.Vector3d(clamp(rgb.X), clamp(rgb.Y), clamp(rgb.Z));
        }

        /// <summary>
        /// Formats each component with three decimals in the current culture, for example "(1.000,
        /// 0.500, 0.250)" on a culture that uses a decimal point.
        /// </summary>
        private static string FormatVector(LanlaZa.Maths.LinearAlgebra.Vector3d vector)
        {
            return string.Format("({0:F3}, {1:F3}, {2:F3})", vector.X, vector.Y, vector.Z);
        }
    }
}
