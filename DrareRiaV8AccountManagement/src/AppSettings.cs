using System;
using System.ComponentModel;
using System.Xml.Serialization;
namespace DrareRia.V8AccountManagement
{
	[System.Serializable]
	[XmlRoot(Namespace="http://www.drareria.com/AccountManagement",IsNullable=false)]
	public class AppSettings
	{
		private DrareRia.V8AccountManagement.Properties.Settings m_Sett;
		public AppSettings()
		{
			m_Sett=DrareRia.V8AccountManagement.Properties.Settings.Default;
			// MailSettings is kept as a string in the stored settings and converted to
			// SMTPMailSettings here; Save converts it back, so edits to MailSettings persist only
			// after Save. An empty stored string stands for the default mail settings.
			this.MailSettings=String.IsNullOrEmpty(m_Sett.MailSettings)?new SMTPMailSettings():(SMTPMailSettings)m_Sett.MailSettings;
		}
		[DefaultValue(false)]
		public bool WriteADUsersEvents
		{
			get
			{
				return m_Sett.WriteADUsersEvents;
			}
			set
			{
				m_Sett.WriteADUsersEvents=value;
			}
		}
		[DefaultValue(true)]
		public bool ThrowExceptionOnError
		{
			get
			{
				return m_Sett.ThrowExceptionOnError;
			}
			set
			{
			}
		}
		[XmlElement(IsNullable=false)]
		public SMTPMailSettings MailSettings
		{
			get;set;
		}
		public void Save()
		{
			// The cast back to string must run before m_Sett.Save, or the stored mail options stay
			// unchanged.
			m_Sett.MailSettings=(string)this.MailSettings;
			m_Sett.Save();
		}
	}
}
