/*
 * Implements the GUI dispatcher on a WPF Dispatcher. The constructor captures the current thread
 * and its dispatcher, so it must run on the GUI thread. Posted actions are queued with BeginInvoke
 * at Normal priority.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace VALMEBEX.Player.Logic.Threading
{
	public class GuiThreadDispatcherImplementor : GuiThreadDispatcher
	{
		private Thread _guiThread;
		private Dispatcher _mainDispathcer;

		public GuiThreadDispatcherImplementor()
		{
			_guiThread = Thread.CurrentThread;
			_mainDispathcer = Dispatcher.CurrentDispatcher;
		}

		public override Thread GuiThread
		{
			get
			{
				return _guiThread;
			}
		}

		protected override void DoRequestGuiThreadAction(Action action)
		{
			_mainDispathcer.BeginInvoke(DispatcherPriority.Normal, action);
		}
	}
}
