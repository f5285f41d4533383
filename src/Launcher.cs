/*
 * The entry point installs the embedded-assembly resolver, which the static constructor also does,
 * before handing the arguments to the LiveUpdate program.
 */
using System;
using System.Runtime.CompilerServices;
internal class Launcher
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	[STAThread]
	private static void Main(string[] args)
	{
		Bootstrap.EmbeddedAssemblyLoader.Initialize();
		Obremex.LiveUpdate.Program.Main(args);
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	static Launcher()
	{
		Bootstrap.EmbeddedAssemblyLoader.Initialize();
	}
}
