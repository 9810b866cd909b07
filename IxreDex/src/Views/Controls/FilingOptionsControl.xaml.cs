/*
 * Code-behind for an options control whose button opens the folder of the general log file in
 * Windows Explorer. The folder comes from the NLog target named after LoggerEnum.MFOGeneral. When
 * the folder cannot be resolved or opening it fails, a warning is logged and a fixed message box
 * is shown.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace IxreDex.Views.Controls
{
    [ExcludeFromCodeCoverage]
    public partial class FilingOptionsControl
    {
        private readonly Logger logger = Helpers.LogHelper.Logger;
        public FilingOptionsControl()
        {
            InitializeComponent();
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("Attempting to open the log file location.");
            try
            {
                var logdir = GetLogDirectoryPath();
                if (logdir != null)
                {
                    // Explorer started with a directory path as its argument opens that folder.
                    var prc = new ProcessStartInfo
                    {
                        Arguments = logdir,
                        FileName = "explorer.exe"
                    };

                    logger.Trace("Opening log directory.");
                    Process.Start(prc);
                }
                else
                {
                    ShowLogNotFoundError("Default directory not found.");
                }
            }
            catch (Exception exception)
            {
                ShowLogNotFoundError(exception.Message);
            }
        }

        private string GetLogDirectoryPath()
        {
            var logfileTarget = NLog.LogManager.Configuration.FindTargetByName(Helpers.LoggerEnum.MFOGeneral.ToString());
            if (logfileTarget != null)
            {
                // If the named target is not a FileTarget, fileTarget is null and the next access
                // throws; the click handler catches that.
                var fileTarget = logfileTarget as NLog.Targets.FileTarget;
                // The file name is a layout that may contain time-dependent parts, so it is
                // rendered for the current time to get the current path.
                var logEvent = new NLog.LogEventInfo() { TimeStamp = DateTime.Now };
                var targetFileLocation = fileTarget.FileName.Render(logEvent);
                var path = Path.GetDirectoryName(targetFileLocation);
                // A configured folder that does not exist is reported the same way as a missing
                // target.
                if (Directory.Exists(path))
                {
                    return path;
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        private void ShowLogNotFoundError(string message)
        {
            logger.Warn("Error opening log folder: {message}", message);
            // The passed message goes only to the log; the user always sees the same resource
            // text.
            System.Windows.Forms.MessageBox.Show(IxreDex.Resources.IxreDex.ErrorLogsNotFOund, IxreDex.Resources.IxreDex.MFiles);
        }
    }
}
