/*
 * Thrown by Processor to unwind its main loop on cancellation.
 */
using System;

namespace BluBoxControlServer.App
{
	internal class StopProcessingException : Exception
	{
		public StopProcessingException()
		{
		}
	}
}
