// Stand-in for the enumerations of the Outlook object model (Microsoft.Office.Interop.Outlook PIA).
// Only the members the add-in and the host use are declared; their values are Outlook's.
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Outlook's OlDefaultFolders has many more folders, such as the calendar and contacts; a value
    /// cast from one of those still compiles here but has no name.
    /// </summary>
    public enum OlDefaultFolders
    {
        olFolderSentMail = 5,
        olFolderInbox = 6,
        olFolderDrafts = 16,
    }

    public enum OlSaveAsType
    {
        olMSGUnicode = 9,
    }

    public enum OlMailRecipientType
    {
        olOriginator = 0,
        olTo = 1,
        olCC = 2,
        olBCC = 3,
    }

    public enum OlCategoryColor
    {
        olCategoryColorNone = 0,
        olCategoryColorBlue = 8,
    }

    public enum OlBodyFormat
    {
        olFormatUnspecified = 0,
        olFormatPlain = 1,
        olFormatHTML = 2,
        olFormatRichText = 3,
    }

    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry = 0,
        olExchangeDistributionListAddressEntry = 1,
        olExchangeRemoteUserAddressEntry = 5,
        olOutlookContactAddressEntry = 10,
        olSmtpAddressEntry = 30,
    }

    public enum OlImportance
    {
        olImportanceLow = 0,
        olImportanceNormal = 1,
        olImportanceHigh = 2,
    }

    public enum OlSensitivity
    {
        olNormal = 0,
        olPersonal = 1,
        olPrivate = 2,
        olConfidential = 3,
    }

    public enum OlInspectorClose
    {
        olSave = 0,
        olDiscard = 1,
        olPromptForSave = 2,
    }
}
