/*
 * Extension methods on Outlook attachments: they split FileName into parts, save the attachment to
 * a fresh folder under the temp path, and read a typed MAPI property. The save returns the saved
 * path, or an empty string if it fails. The property read returns a found flag along with the
 * value. The save runs on a thread-pool task and the property read goes through
 * DispatcherHelper.DispatchAsync. Neither lets an exception reach the caller.
 */
using Microsoft.Office.Interop.Outlook;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;
using Exception = System.Exception;

namespace IxreDex.Helpers
{
    public static class AttachmentHelper
    {
        private static readonly Logger logger = LogHelper.Logger;

        /// <summary>
        /// Path.GetExtension keeps only what follows the last dot, so "report.final.pdf" gives
        /// ".pdf", and then "pdf" unless includeDot is set; a name with no extension gives an empty
        /// string.
        /// </summary>
        public static string GetExtension(this Attachment attachment, bool includeDot = false)
        {
            var ext = Path.GetExtension(attachment.FileName);

            if (!includeDot)
            {
                ext = ext.Replace(".", "");
            }

            return ext;
        }

        public static async Task<string> TrySaveAsync(this Attachment attachment)
        {
            try
            {
                logger.Trace("Saving attachment to disk temporarily.");
                return await Task.Run(() =>
                {
                    // Saves under the bare file name in a folder of its own in the temp folder, so
                    // that two attachments of the same name don't overwrite each other.
                    var tempPath = Path.GetFullPath(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
                    Directory.CreateDirectory(tempPath);
                    var path = Path.GetFullPath(Path.Combine(tempPath, Path.GetFileName(attachment.FileName) ?? string.Empty));
                    var directory = Path.GetDirectoryName(path) ?? string.Empty;

                    // Checks where the name handling has led: an empty FileName, for example,
                    // makes path the new folder itself, whose parent differs from tempPath, so
                    // this throws, the catch below logs it and the method returns an empty string.
                    if (!string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar),
                                       tempPath.TrimEnd(Path.DirectorySeparatorChar),
                                       StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Attachment file name does not denote a file in the temporary folder.");
                    }

                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    attachment.SaveAsFile(path);
                    logger.Trace("Attachment saved.");
                    return path;
                });
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Filing: Saving email as *.msg failed.");
            }

            return string.Empty;
        }

        public static string GetNameWithoutExtension(this Attachment attachment)
        {
            return Path.GetFileNameWithoutExtension(attachment.FileName);
        }

        /// <summary>
        /// The cast runs inside the try, so a missing property and a value of another type (a boxed
        /// int read as long, say) both come back as (false, default).
        /// </summary>
        public static async Task<(bool, T)> TryGetAsync<T>(this Attachment item, string schema)
        {
            T result = default;
            bool found = false;
            await DispatcherHelper.DispatchAsync(() =>
            {
                try
                {
                    result = (T) item.PropertyAccessor.GetProperty(schema);
                    found = true;
                }
                catch
                {
                    result = default;
                    found = false;
                }
            });
            return (found, result);
        }
    }
}
