/*
 * Converts objects to and from XML with XmlSerializer, reading from a file path or a stream and
 * writing to a file path. Each method catches every exception and reports failure as null or false
 * instead of throwing.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ArcGIS.Common
{
    public class XmlHelper
    {
        /// <summary>
        /// xml文件转对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="xmlPath"></param>
        /// <returns></returns>
        public static T Xml2Object<T>(string xmlPath) where T : class
        {
            // Any failure, such as a missing file or XML that does not match T, returns null,
            // because T is a class.
            try
            {
                XmlSerializer xmlUtil = new XmlSerializer(typeof(T));
                using (System.IO.StreamReader hStreamReader = new System.IO.StreamReader(xmlPath))
                {
                    return xmlUtil.Deserialize(hStreamReader) as T;
                }
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// 将 xml流 转换成对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="xmlStream"></param>
        /// <returns></returns>
        public static T Xml2Object<T>(System.IO.Stream xmlStream) where T : class
        {
            try
            {
                XmlSerializer xmlUtil = new XmlSerializer(typeof(T));
                // Disposing the reader also closes xmlStream, so the caller cannot reuse the
                // stream afterwards.
                using (System.IO.StreamReader hStreamReader = new System.IO.StreamReader(xmlStream))
                {
                    return xmlUtil.Deserialize(hStreamReader) as T;
                }
            }
            catch (Exception)
            {
                return default(T);
            }

        }

        /// <summary>
        /// Serializes by the runtime type of obj, so a derived instance writes its own members. A
        /// null obj throws inside the try and yields false.
        /// </summary>
        public static bool Object2Xml(string xmlSavePath, object obj)
        {
            try
            {
                // FileMode.Create truncates an existing file. The stream is closed also if
                // serialization throws.
                using System.IO.FileStream hFileStream = new System.IO.FileStream(xmlSavePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
                XmlSerializer xmlUtil = new XmlSerializer(obj.GetType());
                XmlWriterSettings xmlSettings = new XmlWriterSettings();
                xmlSettings.Indent = true;                          // 格式化文档
                xmlSettings.OmitXmlDeclaration = true;              // 忽略xml文件的声明
                xmlSettings.Encoding = Encoding.UTF8;
                // The Flush below pushes the writer's buffered output into hFileStream before the
                // file is closed.
                XmlWriter writer = XmlWriter.Create(hFileStream, xmlSettings);

                XmlSerializerNamespaces nameSpace = new XmlSerializerNamespaces();
                nameSpace.Add(string.Empty, "aa");

                xmlUtil.Serialize(writer, obj,nameSpace);
                writer.Flush();
                hFileStream.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
