/*
 * Answers a dialog can give, and the kinds of dialog shown.
 */
namespace Core
{
	public enum DialogResultType
	{
		Yes,
		No
	}

	public enum DialogType
	{
		Exception
	}
}
