/*
 * Holds the display metadata of one document: its ids, class, title, last account, modification
 * time, icon and a list of named property values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Imaging;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class MetadataModel
    {
        public string DocumentId { get; set; }
        public string FileNameWithExtension { get; set; }
        public string ClassName { get; set; }
        public string Title { get; set; }
        public string LastAccount { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        /// <summary>
        /// Computed on every read from the stored UTC time, using the machine's current time zone.
        /// </summary>
        public DateTime LastModifiedLocal => LastModifiedUtc.ToLocalTime();
        public BitmapImage DocumentIcon { get; set; }
        public List<MetadataPropertyModel> Properties { get; set; } = new List<MetadataPropertyModel>();
    }
}
