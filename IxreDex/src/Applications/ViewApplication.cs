/*
 * Declares a WPF application type whose empty constructor adds no behaviour to Application.
 */
using System.Windows;

namespace IxreDex.Applications
{
	public class ViewApplication : Application
	{
		public ViewApplication()
		{
		}
	}
}
