/*
 * Entry point that runs ScriptUpdater's update once, with null for both arguments.
 */
using teldefen;
namespace labrador_script_updater
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			new ScriptUpdater ().update (null, null);
		}
	}
}
