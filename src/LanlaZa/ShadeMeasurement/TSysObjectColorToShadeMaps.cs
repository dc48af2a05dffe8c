/*
 * Carries a ColorToShadeMaps across streaming by holding its calibration as a byte array.
 * FromModelAttachedObject writes the calibration with a Unicode BinaryWriter and records the byte
 * count. ToModelAttachedObject reads those bytes back into a fresh ShadeCalibration on the held
 * object. The same bytes pass through GetBinaryData and SetBinaryData as a stream, and through XML
 * as Base64 text in a BinaryContents element with a size attribute and an optional Key attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using LanlaZa.DataStructures.Cloning;
using LanlaZa.Geometry3D.DataStructures.Meshes;
using LanlaZa.Xml.Serialization.Delphi;

namespace LanlaZa.ShadeMeasurement
{
	[DelphiLoadTypes(AttachedObjectClass = typeof(ColorToShadeMaps))]
	public sealed class TSysObjectColorToShadeMaps : IDelphiStreamable, ISveeXmlSerializable
	{
		private byte[] _binaryData;
		private int _unencryptedDataLength;
		private int? _key;

		/// <summary>
		/// A default instance lets ToModelAttachedObject fill something even when the bytes arrived
		/// through SetBinaryData or ReadFromXml instead of FromModelAttachedObject.
		/// </summary>
		private ColorToShadeMaps _object = new ColorToShadeMaps();
		public void FromModelAttachedObject(IModelAttachedObject source)
		{
			// Any other attached-object type throws InvalidCastException here. The source instance
			// itself is kept, so a later ToModelAttachedObject replaces ShadeMaps on that same
			// object.
			_object = (ColorToShadeMaps)source;
			//Flatten on the way to the Measurement Process:
			_binaryData = this.GenerateBinaryData(_object.ShadeMaps);
			_unencryptedDataLength = _binaryData.Length;
		}

		/// <inheritdoc />
		public IModelAttachedObject ToModelAttachedObject()
		{
			//Unflatten on arrival:
			using (var reader = new BinaryReader(new MemoryStream(_binaryData, 0, _binaryData.Length), Encoding.Unicode))
			{
				// Needs _binaryData to be set first. Each call swaps in a new calibration read
				// from the bytes, and the reader must use the same Unicode encoding as
				// GenerateBinaryData.
				_object.ShadeMaps = new ShadeCalibration();
				_object.ShadeMaps.ReadFromFile(reader);
			}

			return _object;
		}

		public void SetKey(int? key)
		{
			_key = key;
		}

		public int? GetKey()
		{
			return _key;
		}

		public Stream GetBinaryData()
		{
			var memoryStream = new MemoryStream();
			// After Write the stream's position sits at its end, so a caller must rewind before
			// reading.
			memoryStream.Write(_binaryData, 0, _binaryData.Length);
			return memoryStream;
		}
		public void SetBinaryData(Stream data)
		{
			// Rewinding first means the whole input is copied, wherever the caller left its
			// position.
			data.Position = 0;
			_binaryData = data.CreateByteArray();
		}

		public void ReadFromXml(XmlNode objectNode, IXmlFormatter formatter)
		{
			// Cast throws InvalidCastException if any child is not an element, such as a text or
			// comment node. When there is no BinaryContents child the method returns and leaves
			// all state unchanged.
			var contentNode = objectNode.ChildNodes.Cast<XmlElement>().FirstOrDefault(n => n.Name == "BinaryContents");
			if (contentNode == null)
				return;

			// Cleared first, so a node without a Key attribute yields null rather than a key left
			// from earlier.
			_key = null;
			var keyAtr = contentNode.Attributes["Key"];
			if (keyAtr != null)
				_key = Int32.Parse(keyAtr.Value);

			_binaryData = Convert.FromBase64String(contentNode.InnerText);
			// GetAttribute returns an empty string when size is absent, and parsing that throws
			// FormatException.
			_unencryptedDataLength = Int32.Parse(contentNode.GetAttribute("size"), System.Globalization.CultureInfo.InvariantCulture);
		}
		public void WriteToXml(XmlNode objectNode, IXmlFormatter formatter)
		{
			var doc = objectNode.OwnerDocument;
			var contentNode = (XmlElement)objectNode.AppendChild(doc.CreateElement("BinaryContents"));
			// Writes the same names ReadFromXml expects: size always, Key only when set, and the
			// bytes as Base64 inner text.
			contentNode.SetAttribute("size", _unencryptedDataLength.ToString(System.Globalization.CultureInfo.InvariantCulture));
			if (_key != null)
				contentNode.SetAttribute("Key", _key.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
			contentNode.InnerText = Convert.ToBase64String(_binaryData);
		}

		private byte[] GenerateBinaryData(ShadeCalibration shadeMaps)
		{
			using (var outStream = new MemoryStream())
			{
				using (var binaryWriter = new BinaryWriter(outStream, Encoding.Unicode))
				{
					shadeMaps.WriteToFile(binaryWriter);
					// Taken inside the writer's using block, after WriteToFile, so
					// everything written is in the array before disposal.
					return outStream.ToArray();
				}
			}
		}
	}
}
