/*
 * Version entries for software and the overview list that holds them with its format.
 */
using System.Collections.Generic;

namespace ReaderControl2
{
	public struct SWVersion
	{
		public string Produktname;

		public string Version;

		public string url;
	}

	public struct Versionsuebersicht
	{
		public List<SWVersion> SWVersionListWeb;

		public string FormatVersion;
	}
}
