using System;
using System.Windows;

namespace IxreDex.Applications
{
	/// <summary>
	/// Starts the add-in's WPF application the first time a window is shown, on Outlook's thread,
	/// whose message loop runs its dispatcher, and shows the windows on that thread.
	/// </summary>
	public sealed class ApplicationRunner
	{
		private readonly Application application = Application.Current ?? new ViewApplication { ShutdownMode = ShutdownMode.OnExplicitShutdown };

		public static ApplicationRunner Instance { get; } = new ApplicationRunner();

		public void ShowWindow(Func<Window> createWindow)
		{
			application.Dispatcher.BeginInvoke(new Action(() => createWindow().Show()));
		}

		public bool? ShowDialog(Window window)
		{
			return application.Dispatcher.Invoke(window.ShowDialog);
		}
	}
}
