/*
 * Gives the rest of the code one static entry point for running work on the GUI thread. The
 * instance is set once at startup by InitializeInGuiThread. RequestGuiThreadAction posts an action
 * without waiting and discards any exception from it. InvokeGuiThreadAction runs an action
 * synchronously: directly when already on the GUI thread, otherwise it posts the action, blocks
 * until it finishes, and rethrows its exception on the calling thread.
 */
using System;
using System.Threading;

namespace VALMEBEX.Player.Logic.Threading
{
	public abstract class GuiThreadDispatcher : IThreadDispatcher
	{
		private static GuiThreadDispatcher _instance;

		public abstract Thread GuiThread
		{
			get;
		}

		/// <summary>
		/// Only the first non-null instance is kept; later calls are ignored, and Instance returns
		/// null until then.
		/// </summary>
		public static void InitializeInGuiThread(GuiThreadDispatcher instance)
		{
			if (_instance == null)
			{
				_instance = instance;
			}
		}

		public static GuiThreadDispatcher Instance
		{
			get
			{
				return _instance;
			}
		}

		public virtual void RequestGuiThreadAction(Action action)
		{
			DoRequestGuiThreadAction(() =>
			{
				try
				{
					action.Invoke();
				}
				catch (Exception)
				{
				}
			});
		}

		public virtual void InvokeGuiThreadAction(Action action)
		{
			// Running directly here avoids blocking the GUI thread on an action that would need
			// that same thread to run.
			if (Thread.CurrentThread == GuiThread)
			{
				action.Invoke();
				return;
			}

			using (var actionCompletedEvent = new AutoResetEvent(false))
			{
				Exception resultException = null;

				RequestGuiThreadAction(() => 
					{
						try
						{
							action.Invoke();
						}
						catch (Exception ex)
						{
							resultException = ex;
						}
						finally
						{
							actionCompletedEvent.Set();
						}
					});

				// Blocks the caller until the posted action signals, whether or not it threw.
				actionCompletedEvent.WaitOne();

				if (resultException != null)
				{
					throw resultException;
				}
			}
		}

		protected abstract void DoRequestGuiThreadAction(Action action);
	}
}
