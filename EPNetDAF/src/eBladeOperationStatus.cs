/*
 * Outcome of a blade operation: 0 succeeded, 1 failed, 2 in progress.
 */
namespace EPNetDAF
{
	public enum eBladeOperationStatus
	{
		eBladeOperationStatus_Succeeded = 0,
		eBladeOperationStatus_Failed = 1,
		eBladeOperationStatus_In_Progress = 2,
	}
}
