/*
 * Defines three update states, None, Successed and Failed, with no logic attached.
 */
namespace Obremex.LiveUpdate
{
	public enum UpdateStatus
	{
		None,
		Successed,
		Failed
	}
}
