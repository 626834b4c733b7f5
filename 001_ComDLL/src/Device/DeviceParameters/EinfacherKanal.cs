using System;
using System.Xml.Serialization;

namespace ComDLL.Device.DeviceParameters
{
	/// <summary>
	/// The XML attribute names are the serialized form, so renaming them breaks existing files.
	/// </summary>
	[Serializable]
    public class EinfacherKanal
    {
        /// <summary>
        /// Index des Parameters - ist immer 0
        /// </summary>
        [XmlAttribute(AttributeName = "PINDEX")]
        public UInt16 ParameterIndex;

        /// <summary>
        /// PNU/Nummer des Parameters
        /// </summary>
        [XmlAttribute(AttributeName = "PNU")]
        public UInt16 ParameterNummer;

        /// <summary>
        /// Name des Kanals - Benuztername nur ohne Sonderzeichen und ohne Blanks!
        /// </summary>
        [XmlAttribute(AttributeName = "Name")]
        public string Name;

        /// <summary>
        /// Einheit des Parameters
        /// </summary>
        [XmlAttribute(AttributeName = "Einheit")]
        public string Einheit;

        /// <summary>
        /// Beschreibung des Kanals
        /// </summary>
        
        [XmlAttribute(AttributeName = "DESC")]
        public string Kanalbeschreibung;

        /// <summary>
        /// ParameterNummer defaults to 1 and Name to null, so a channel read without these
        /// attributes keeps them.
        /// </summary>
        public EinfacherKanal()
        {
            ParameterIndex = 0;
            ParameterNummer = 1;
            Name = null;
            Einheit = "-";
            Kanalbeschreibung = "-";
        }
    }
}
