/*
 * Converts between XML files and objects with XmlSerializer. Both directions catch every exception
 * and report failure as null or false instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
namespace CADFramework
{
    public static class XmlHelper
    {
        /// <summary>
        /// Returns null when the file is missing, the XML is malformed, or it does not match the
        /// type.
        /// </summary>
        public static object Xml2Object(string xmlPath, Type type)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (StreamReader sr = new StreamReader(xmlPath))
                {
                    return serializer.Deserialize(sr);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool Object2Xml(string xmlSavePath, object obj)
        {
            // FileMode.Create replaces any existing file at the path.
            try
            {
                using FileStream fs = new FileStream(xmlSavePath, FileMode.Create, FileAccess.ReadWrite);
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                // Writes indented UTF-8 with no XML declaration.
                XmlWriterSettings setting = new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true, Encoding = Encoding.UTF8 };
                XmlWriter writer = XmlWriter.Create(fs, setting);
                // An explicit namespace set with an empty prefix stops the serializer from adding
                // its default xsi and xsd declarations to the root element.
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new XmlQualifiedName[] { new XmlQualifiedName(string.Empty, "aa") });
                serializer.Serialize(writer, obj, ns);
                fs.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
