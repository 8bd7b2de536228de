namespace EPNetDAF
{
	/// <summary>
	/// PolicyActivationCode
	/// This enum has to be same as file: PolicyActivationCode.h in STORM project
	/// </summary>
	public enum ePAC
	{
		/// <summary>
		/// -1 is invalid; the valid codes start at 1, so 0 is not a defined value.
		/// </summary>
		ePAC_Invalid = -1,
		ePAC_Connected = 1,
		dataVault = ePAC_Connected,
		ePAC_Disconnected = 2,
		ePAC_Restricted = 3
	}
}
