/*
 * Holds SMTP notification settings and converts them to and from XML text through implicit string
 * conversions, which lets them live in a string application setting. The constructor copies each
 * property's DefaultValue attribute, while User, Password and To start null. The Port and To
 * setters validate and throw on bad values. Deserializing runs these setters, so stored XML with
 * an invalid port or address fails to load.
 */
using System;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.ComponentModel;
using DrareRia.V8AccountManagement.Properties;

namespace DrareRia.V8AccountManagement
{
    [Serializable()]
    [XmlRootAttribute(Namespace = "http://www.drareria.com/AccountManagement", IsNullable = false)]
    public sealed class SMTPMailSettings
    {
        private int m_Port;
        private string m_To;
        private string m_Pass;

        public SMTPMailSettings()
        {
            Type t = this.GetType();
            // Reads the defaults from the attributes by reflection, so changing a DefaultValue
            // also changes what new instances get; a property without the attribute would make the
            // [0] index throw.
            Enabled = (bool)((DefaultValueAttribute)t.GetProperty("Enabled").GetCustomAttributes(typeof(DefaultValueAttribute), false)[0]).Value;
            Server = (string)((DefaultValueAttribute)t.GetProperty("Server").GetCustomAttributes(typeof(DefaultValueAttribute), false)[0]).Value;
            Port = (int)((DefaultValueAttribute)t.GetProperty("Port").GetCustomAttributes(typeof(DefaultValueAttribute), false)[0]).Value;
            UseSSL = (bool)((DefaultValueAttribute)t.GetProperty("UseSSL").GetCustomAttributes(typeof(DefaultValueAttribute), false)[0]).Value;
        }

        [DefaultValue(false)]
        public bool Enabled { get; set; }

        [DefaultValue("localhost")]
        public string Server { get; set; }

        [DefaultValue(25)]
        public int Port
        {
            get { return m_Port; }
            set
            {
                // Accepts 1 to 8080 inclusive: 25 and 8080 pass, while 0 or 8081 throws.
                if (value < 1 || value > 8080)
                    throw new ArgumentOutOfRangeException("value", value,
                        "Value of port should be between 1 and 8080");
                m_Port = value;
            }
        }

        public string User { get; set; }
        
        /// <summary>
        /// Serialized XML carries the password, so the stored settings give it to SMTP authentication.
        /// </summary>
        [PasswordPropertyText(true)]
        public string Password
        {
            get { return m_Pass; }
            set { m_Pass = value; }
        }

        [DefaultValue(false)]
        public bool UseSSL { get; set; }

        public string To
        {
            get { return m_To; }
            set {
                if (!String.IsNullOrEmpty(value) && !Regex.IsMatch(value, @"^([_a-z0-9-]+(\.[_a-z0-9-]+)*@[a-z0-9-]+(\.[a-z0-9-]+)*(\.[a-z]{2,4})\;?[\s]*?)+([_a-z0-9-]+(\.[_a-z0-9-]+)*@[a-z0-9-]+(\.[a-z0-9-]+)*(\.[a-z]{2,4})\;?[\s]*?)*$", RegexOptions.IgnoreCase))
                {
                    throw new ArgumentException("Not valid email address", "To");
                }
                m_To = value; 
            }
        }

        public override string ToString()
        {
            // Gives host:port, e.g. localhost:25 for the defaults.
            return Server + ":" + Port.ToString();
        }

        public static implicit operator string(SMTPMailSettings sett)
        {
            if (sett == null) throw new ArgumentNullException();

            // Serializes with the runtime type into a StringWriter, so the text is a full XML
            // document whose declaration names UTF-16 and whose root carries the XmlRoot
            // namespace.
            XmlSerializer ser = new XmlSerializer(sett.GetType());
            StringWriter writer = new StringWriter();
            ser.Serialize(writer, sett);
            string result = writer.ToString();
            writer.Close();

            return result;
        }

        public static implicit operator SMTPMailSettings(string xml)
        {
            // Throws for null or empty text, which is why SMTPMail checks for an empty setting
            // before casting.
            if (String.IsNullOrEmpty(xml)) throw new ArgumentNullException();
            XmlSerializer ser = new XmlSerializer(typeof(SMTPMailSettings));
            StringReader reader = new StringReader(xml);
            // DTDs are ignored and no resolver is set, so parsing the stored XML loads no external
            // entities or documents.
            XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };

            SMTPMailSettings result = (SMTPMailSettings)ser.Deserialize(XmlReader.Create(reader, readerSettings));
            return result;
        }
    }
}
