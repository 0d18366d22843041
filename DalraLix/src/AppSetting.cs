/*
 * Holds settings that XmlSerializer reads and writes, and setDef fills all four properties with
 * default values.
 */
using System.Xml;
using System.Xml.Serialization;

namespace DalraLix
{
    public class AppSetting
    {
        /// <summary>
        /// With XmlElement on an array, each entry is written as its own repeated
        /// RealWoWCapabilities element, with no wrapping element.
        /// </summary>
        [XmlElement("RealWoWCapabilities")]
        public int[] RealWoWCapabilities { get; set; }

        [XmlElement("RealWoWKAPInterval")]
        public byte RealWoWKAPInterval { get; set; }

        [XmlElement("RealWoWHostName")]
        public string RealWoWHostName { get; set; }

        /// <summary>
        /// up to 65535
        /// </summary>
        [XmlElement("RealWoWHostPort")]
        public ushort RealWoWHostPort { get; set; }

        public void setDef() {
            this.RealWoWCapabilities = new int[] { 0x0C };
            this.RealWoWKAPInterval = 0x20;
            this.RealWoWHostName = "wolcheck.example";
            this.RealWoWHostPort = 9003;
        }
    }
}
