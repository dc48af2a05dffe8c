// Stand-in for the outside library LanlaZa.Xml.Serialization.Delphi: the attribute and the
// interfaces through which the host streams an attached object, with the members that
// TSysObjectColorToShadeMaps implements for them.
using System;
using System.IO;
using System.Xml;
using LanlaZa.Geometry3D.DataStructures.Meshes;

namespace LanlaZa.Xml.Serialization.Delphi
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DelphiLoadTypesAttribute : Attribute
    {
        public Type AttachedObjectClass { get; set; }
    }

    public interface IDelphiStreamable
    {
        void FromModelAttachedObject(IModelAttachedObject source);
        IModelAttachedObject ToModelAttachedObject();
        void SetKey(int? key);
        int? GetKey();
        Stream GetBinaryData();
        void SetBinaryData(Stream data);
    }

    public interface ISveeXmlSerializable
    {
        void ReadFromXml(XmlNode objectNode, IXmlFormatter formatter);
        void WriteToXml(XmlNode objectNode, IXmlFormatter formatter);
    }

    public interface IXmlFormatter
    {
    }
}
