/*
 * Starts the control server, stops it on Ctrl+C, then keeps the main thread asleep forever.
 */
using System;
using System.Threading;

namespace VPNControl
{
	public static class Program
	{
		public static void Main()
		{
			ServerControl.Start();
			Console.CancelKeyPress+=delegate {
				ServerControl.Stop();
			};
			Console.WriteLine("Listening on tcp://localhost:761/Control");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
