/*
 * Loads a printer from the second argument, runs the script named by the first against it, saves
 * the printer and prints its debug text.
 */
using System;
using teldefen;

namespace Labrador_script_reader
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			LabradorPrinter prn = LabradorPrinter.load (args [1]);
			new ScriptReader (args [0]).run (prn);
			prn.save ();
			Console.WriteLine (prn.debug);
		}
	}
}
