/*
 * Adaptor init modes start at 1, so DafSupport is 2.
 */
namespace EPNetDAF
{
	public enum eSaAdaptorInitMode
	{
		eSaAdaptorInitMode_Only_SA = 1,
		eSaAdaptorInitMode_DafSupport
	};
}
