/*
 * Runs as a hosted service: Start hands control to Program.Init, and Stop only logs.
 */
using System;
using PeterKottas.DotNetCore.WindowsService.Interfaces;

namespace SNMPAgent
{
	public class BRARITIAService : IMicroService
	{
		public void Start()
		{
			Program.Init();
		}

		public void Stop()
		{
			Console.WriteLine("BRARITIA service stopped");
		}
	}
}
