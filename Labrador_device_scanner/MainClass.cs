/*
 * Entry point that runs one printer scan through DeviceScanner, passing null for both of its
 * arguments.
 */
namespace Labrador_device_scanner
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			new DeviceScanner ().scanPrinters (null, null);
		}
	}
}
