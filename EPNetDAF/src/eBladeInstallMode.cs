/*
 * How a blade was installed, where 0 means unknown.
 */
namespace EPNetDAF
{
	public enum eBladeInstallMode
	{
		eBladeInstallMode_Unknown = 0,
		eBladeInstallMode_EPSSuite,
		eBladeInstallMode_StandAlone
	}

}
