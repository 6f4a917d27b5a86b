/*
 * Hosts Processor as a Windows service. OnStart queues Process on a thread-pool thread so the
 * start call returns at once. OnStop only sets a lock-guarded flag that the processor reads
 * through its delegate, so a stop takes effect at the processor's next cancellation check.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using BluBoxControlServer.Tools;

namespace BluBoxControlServer.App
{
	public class Service : ServiceBase
	{
		private Processor _processor;
		private bool _wantCancel;
		private readonly object _thisLock = new object();

		private bool wantCancel
		{
			get
			{
				lock (_thisLock)
				{
					return _wantCancel;
				}
			}
			set
			{
				lock (_thisLock)
				{
					_wantCancel = value;
				}
			}
		}

		public Service()
		{
			ServiceName = "BluBoxControlServer";
		}

		protected override void OnStart(string[] arguments)
		{
			Log.Instance.Info("Received START event on BluBoxControlServer service.");

			try
			{
				// Exceptions are caught inside the work item because an unhandled exception on a
				// thread-pool thread ends the process.
				ThreadPool.QueueUserWorkItem(param =>
				{
					try
					{
						_processor = new Processor();
						_processor.Process(true, () => wantCancel);
					}
					catch (Exception e)
					{
						Log.Instance.ErrorException("Error during background processing in service.", e);
					}
				});
			}
			catch (Exception e)
			{
				Log.Instance.ErrorException("Error starting BluBoxControlServer service.", e);
				throw;
			}
		}

		protected override void OnStop()
		{
			Log.Instance.Info("Received STOP event on BluBoxControlServer service.");

			try
			{
				wantCancel = true;
			}
			catch (Exception e)
			{
				Log.Instance.ErrorException("Error stopping BluBoxControlServer service.", e);
				throw;
			}
		}
	}
}
