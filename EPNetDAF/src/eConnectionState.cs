namespace EPNetDAF
{
	// !!!  Do not update the file.
	// !!!  If any change is needed , you have to build and update CPN_Types.h
	public enum eConnectionState
	{
		/// <summary>
		/// Values are fixed explicitly at 0 to 4 and must keep these numbers.
		/// </summary>
		eConnectionState_Disconnected = 0,
		eConnectionState_Connected_CP = 1,
		eConnectionState_Connected_SB = 2,
		eConnectionState_Connected_LA = 3,
		eConnectionState_Unknown      = 4
	}
}
