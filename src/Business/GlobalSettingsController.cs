/*
 * Exposes the server-wide settings as static properties, each reading or writing one attribute
 * through AttributeController. All of them are stored under the fixed object ID "serversettings"
 * with object type GlobalSetting. Because every getter goes back to AttributeController, a value
 * written through a setter is seen by the next read. Login checks the stored account name and
 * password, and returns true at once on a test system.
 */
using System;
using BluBoxControlServer.App;
using System.Data.SQLite;
using BluBoxControlServer.Tools.SQLLite;

namespace BluBoxControlServer.Business
{
	public class GlobalSettingsController:SQLiteControllerBase
	{
		/// <summary>
		/// Shared object key for every global setting, separating these attributes from per-card or
		/// other per-object attributes of the same names.
		/// </summary>
		private const string ObjectID = "serversettings";
		/// <summary>
		/// Private constructor, so the class is only used through its static members.
		/// </summary>
		private GlobalSettingsController() { }

		
		public static string DefaultBluCardContactPerson
		{
			get { return AttributeController.Load(AttributeName.DefaultBluCardContactPerson, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.DefaultBluCardContactPerson, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}

		public static string DefaultBluCardMail
		{
			get { return AttributeController.Load(AttributeName.DefaultBluCardMail, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.DefaultBluCardMail, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		public static string BluBoxControlSamName
		{
			get { return AttributeController.Load(AttributeName.BluBoxControlSamName, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.BluBoxControlSamName, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		public static string BluBoxControlPassword
		{
			get { return AttributeController.Load(AttributeName.BluBoxControlPassword, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.BluBoxControlPassword, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		/// <summary>
		/// LoadInt32 is given 20 here as an extra argument, while SmtpServerPort passes none.
		/// </summary>
		public static int PollIntervalSeconds
		{
			get { return AttributeController.LoadInt32(AttributeName.PollInterval, ObjectID, AttributeObjectType.GlobalSetting, 20); }
			set { AttributeController.SaveInt32(AttributeName.PollInterval, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}

		/// <summary>
		/// As with the poll interval, 10 is given to LoadInt32 as the extra argument.
		/// </summary>
		public static int ErrorBacklogDays
		{
			get { return AttributeController.LoadInt32(AttributeName.ErrorBacklogDays, ObjectID, AttributeObjectType.GlobalSetting, 10); }
			set { AttributeController.SaveInt32(AttributeName.ErrorBacklogDays, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		public static int SmtpServerPort
		{
			get { return AttributeController.LoadInt32(AttributeName.SmtpServerPort, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.SaveInt32(AttributeName.SmtpServerPort, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		public static string SmtpServer
		{
			get { return AttributeController.Load(AttributeName.SmtpServer, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.SmtpServer, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		public static string EMailSenderAddress
		{
			get { return AttributeController.Load(AttributeName.EMailSenderAddress, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.EMailSenderAddress, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		public static string EMailSenderName
		{
			get { return AttributeController.Load(AttributeName.EMailSenderName, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.EMailSenderName, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}

		public static string SmtpUserName
		{
			get { return AttributeController.Load(AttributeName.SmtpUserName, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.SmtpUserName, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		public static string SmtpPassword
		{
			get { return AttributeController.Load(AttributeName.SmtpPassword, ObjectID, AttributeObjectType.GlobalSetting); }
			set { AttributeController.Save(AttributeName.SmtpPassword, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}
		
		/// <summary>
		/// The value is stored as text and parsed when read. A missing, blank or unparseable value
		/// reads as false. Boolean.TryParse ignores case, so "true" and "True" both give true.
		/// </summary>
		public static bool SmtpUseSsl
		{
			get
			{
				string strValue = AttributeController.Load(AttributeName.SmtpUseSsl, ObjectID, AttributeObjectType.GlobalSetting);
				if (String.IsNullOrWhiteSpace(strValue))
				{
					return false;
				}
				bool result;
				return Boolean.TryParse(strValue, out result) ? result : false;
			}
			set { AttributeController.Save(AttributeName.SmtpUseSsl, value, ObjectID, AttributeObjectType.GlobalSetting); }
		}

		/// <summary>
		/// On a test system any name and password are accepted. Otherwise both must match the
		/// stored values exactly, using ordinal, case-sensitive string equality. The name is
		/// checked first, and a mismatch there returns false without reading the password.
		/// </summary>
		public static bool Login(string samName, string password)
		{
			if(Program.IsTestSystem)
			{
				return true;
			}

			if (AttributeController.Load(AttributeName.BluBoxControlSamName, ObjectID, AttributeObjectType.GlobalSetting) != samName)
			{
				return false;
			}
			if (AttributeController.Load(AttributeName.BluBoxControlPassword, ObjectID, AttributeObjectType.GlobalSetting) != password)
			{
				return false;
			}
			return true;
		}
	}
}
