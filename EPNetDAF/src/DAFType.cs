/*
 * Selects among three kinds of DAF, numbered 0, 1 and 2.
 */
namespace EPNetDAF
{
	public enum DAFType
	{
		Dummy = 0,
		Real,
        Cipolla

	}
}
