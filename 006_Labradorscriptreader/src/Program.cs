namespace Labrador_script_reader
{
	class MainClass
	{
		public static void Main (string[] args)
		{

		}
	}
}
