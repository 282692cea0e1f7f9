using System.CodeDom.Compiler;
using System.Configuration;

namespace ReaderControl2.Properties
{
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.0.0.0")]
	internal sealed class Settings : ApplicationSettingsBase
	{
		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		private static Settings defaultInstance = (Settings)Synchronized(new Settings());

		/// <summary>
		/// Where the update dialogs download the version overviews from.
		/// </summary>
		[ApplicationScopedSetting]
		[DefaultSettingValue("https://updates.example/fileadmin/versions/")]
		public string UpdateBaseAddress
		{
			get
			{
				return (string)this["UpdateBaseAddress"];
			}
		}
	}
}
