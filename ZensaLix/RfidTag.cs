using System;

namespace ZensaLix
{
	/// <summary>
	/// This class describes the rfid tags found on the antenna by the searchTag method of the Rfid class
	/// </summary>
	public class RfidTag
	{
		internal DateTime _TimeCreated;
		internal string _TagID;
		internal TagType _Type;
		/// <summary>
		/// Left at zero for tags that are not ISO 15693, since nothing here sets it for other
		/// types.
		/// </summary>
		internal byte _AFI;

		/// <summary>
		/// Creates a new RfidTag object.
		/// This method is only used internally by the dll
		/// </summary>
        /// <param name="typePassed">Type of found tag (ISO15693, ...)</param>
        public RfidTag(TagType typePassed)
		{
			// Type is fixed at creation; only TagId and Afi can be changed afterwards.
			_Type = typePassed;
			// Local time of creation, so timestamps from tags seen in one search can be compared
			// to order them.
			_TimeCreated = DateTime.Now;
			// Starts empty rather than null, so readers of TagId can call string methods before an
			// ID is set.
			_TagID = "";
		}

		/// <summary>
		/// Timestamp, when this tag was created
		/// </summary>
		public DateTime TimeCreated
		{
			get { return _TimeCreated; }
		}

		/// <summary>
		/// The RfidTag ID of the tag
		/// </summary>
		public string TagId
		{
			get { return _TagID; }
			set { _TagID = value; }
		}

		/// <summary>
		/// The type of the tag
		/// </summary>
		public TagType Type
		{
			get { return _Type; }
		}

		/// <summary>
		/// The AFI of the tag (only applicable if type is TagTypeISO15693)
		/// </summary>
		public byte Afi
		{
			get { return _AFI; }
			set { _AFI = value; }
		}
	}
}
