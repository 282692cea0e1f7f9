using System.Collections.Generic;

namespace ReaderControl2
{
	public struct FWVersion
	{
		public string Produktname;

		public string Version;

		public string url;
	}

	public struct FWVersionsuebersicht
	{
		public List<FWVersion> FWVersionListWeb;

		public string FormatVersion;
	}

	/// <summary>
	/// Keeps Antenna as a string, so WRForm parses it with int.Parse. RFIDTagType is parsed into a
	/// TagType with Enum.Parse.
	/// </summary>
	internal struct localRFIDTag
	{
		internal string Antenna;

		internal string TagID;

		internal string RFIDTagType;

		internal int ReadCount;

		internal string Time;
	}
}
