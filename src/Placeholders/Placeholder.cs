/*
 * Holds an empty static method and an empty constructor; neither does any work.
 */
using System.Runtime.CompilerServices;
namespace Placeholders
{
	internal class Placeholder
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void DoNothing()
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Placeholder()
		{
		}
	}
}
