using System;

namespace IxreDex.Helpers
{
    /// <summary>
    /// Holds schema URIs that name MAPI properties by proptag, so code can refer to each property
    /// through a named field instead of the raw string.
    /// </summary>
    public static class PropertySchemas
    {
        /// <summary>
        /// Being static readonly rather than const, these values are read at run time, so editing
        /// one does not need callers in other assemblies to be rebuilt.
        /// </summary>
        public static readonly String Id = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
        public static readonly String To = "https://schemas.microsoft.com/mapi/proptag/0x39FE001E"; 
        public static readonly String InReplyTo = "http://schemas.microsoft.com/mapi/proptag/0x1042001F";
        public static readonly String ReceivedTime = "http://schemas.microsoft.com/mapi/proptag/0x0E060040";
        public static readonly String ContentId = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";

        /// <summary>
        /// The hidden MS Exchange message property. 
        /// </summary>
        public static readonly String Hidden = "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";

        /// <summary>
        /// The method.
        /// </summary>
        public static readonly String Method = "http://schemas.microsoft.com/mapi/proptag/0x37050003";

        public static readonly String Flags = "http://schemas.microsoft.com/mapi/proptag/0x37140003";
    }
}
