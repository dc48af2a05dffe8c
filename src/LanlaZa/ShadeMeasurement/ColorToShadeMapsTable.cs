using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace LanlaZa.ShadeMeasurement
{
    public class ColorToShadeMapsTable
    {
        private Dictionary<ShadeMapKey, ShadeTabSystemSet> _colorToShadeMapsDictionary;

        const String ColorToShadeMapsTableNameInResource = "LanlaZa.ShadeMeasurement.Resources.ColorToShadeMapsTable.3ml";
        const String FileKey = "FILE-KEY-PLACEHOLDER";
        const String ColorToShadeMapsTableString = "ColorToShadeMapsTable";
        const String ColorToShadeMapsString = "ShadeSystemsPerScannerAndCalibrationVersion";
        const String ScannerTypeString = "ScannerType";
        const String ColorCalibrationVersionString = "ColorCalibrationVersion";
        const String ModelColoringAlgorithmVersionString = "ModelColoringAlgorithmVersion";

        public ColorToShadeMapsTable()
        {
            ColorToShadeMapsDictionary = new Dictionary<ShadeMapKey, ShadeTabSystemSet>();
        }

        XDocument ToDocument()
        {
            var result = new XDocument();
            // Gives one child element per dictionary entry, in the dictionary's enumeration order,
            // with the three key parts as attributes and each description's ToXml output nested
            // inside, which is the element ReadShadeMaps later hands back to FromXml.
            result.Add(
                new XElement(ColorToShadeMapsTableString,
                    from kvp in ColorToShadeMapsDictionary
                    select
                            new XElement(ColorToShadeMapsString,
                                    new XAttribute(ScannerTypeString, kvp.Key.ScannerType),
                                    new XAttribute(ColorCalibrationVersionString, kvp.Key.ColorCalibrationVersion),
                                    new XAttribute(ModelColoringAlgorithmVersionString, kvp.Key.ModelColoringAlgorithmVersion),
                                    from shadeTabSystem in kvp.Value.ShadeTabSystems
                                    select shadeTabSystem.ToXml()
                            )
                    )
                );

            return result;
        }

        public void LoadFile(String filename)
        {
            XDocument xDocument = ProtectedXmlFile.Load(filename, FileKey);

            LoadDocument(xDocument);
        }

        public void LoadFromResource()
        {
            // The using block disposes the resource stream once the document has been loaded from
            // it.
            using (var stream = GetType().Assembly.GetManifestResourceStream(ColorToShadeMapsTableNameInResource))
            {
                XDocument xDocument = ProtectedXmlFile.Load(stream, FileKey);

                LoadDocument(xDocument);
            }
        }

        public void SaveFile(String filename)
        {
            ProtectedXmlFile.Save(ToDocument(), filename, FileKey);
        }

        /// <summary>
        /// Builds a new dictionary instead of merging, so earlier entries are dropped; two entries
        /// with the same three attribute values make ToDictionary throw an ArgumentException.
        /// </summary>
        private void LoadDocument(XDocument document)
        {
            // Only direct children of the root with the entry element name are read, and the
            // root's own name is not checked.
            ColorToShadeMapsDictionary =
            (from e in document.Root.Elements(ColorToShadeMapsString)
             select ReadShadeMaps(e)
            ).ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// A missing attribute makes Attribute return null, and a non-integer value makes int.Parse
        /// throw, so one bad entry stops the whole load.
        /// </summary>
        private static KeyValuePair<ShadeMapKey, ShadeTabSystemSet> ReadShadeMaps(XElement element)
        {
            var key = new ShadeMapKey(int.Parse(element.Attribute(ScannerTypeString).Value),
                int.Parse(element.Attribute(ColorCalibrationVersionString).Value),
                int.Parse(element.Attribute(ModelColoringAlgorithmVersionString).Value));

            var value = new ShadeTabSystemSet();
            // A fresh set already holds one description per shade tab system, and each is filled
            // from the whole entry element rather than from a child of it.
            foreach (ShadeTabDescription shadeTabSystem in value.ShadeTabSystems)
            {
                shadeTabSystem.FromXml(element);
            }

            return new KeyValuePair<ShadeMapKey, ShadeTabSystemSet>(key, value);
        }

        public Dictionary<ShadeMapKey, ShadeTabSystemSet> ColorToShadeMapsDictionary
        {
            get { return _colorToShadeMapsDictionary; }
            set { _colorToShadeMapsDictionary = value; }
        }
    }
}
