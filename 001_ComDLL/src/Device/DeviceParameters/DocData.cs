/*
 * Abstract XML-serializable base holding a MAC address attribute; each subclass supplies its own
 * channel list through GetKanaele.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace ComDLL.Device.DeviceParameters
{
    [Serializable]
    public abstract class DocData
    {
        /// <summary>
        /// MACAdresse des PCs
        /// </summary>
        [XmlAttribute(AttributeName = "MAC")]
        public string MacAdress;

        public abstract ArrayList GetKanaele();

        public DocData()
        {
        }
    }
}
