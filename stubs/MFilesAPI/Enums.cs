// Working replacement of the M-Files client and vault server interop (Interop.MFilesAPI), written
// for IxreDex: the enumerations the add-in names. Stock members keep M-Files' values; the names
// that only this project uses get free values.
using System;

namespace MFilesAPI
{
    public enum MFDataType
    {
        MFDatatypeUninitialized = 0,
        MFDatatypeText = 1,
        MFDatatypeInteger = 2,
        MFDatatypeFloating = 3,
        MFDatatypeDate = 5,
        MFDatatypeTime = 6,
        MFDatatypeTimestamp = 7,
        MFDatatypeBoolean = 8,
        MFDatatypeLookup = 9,
        MFDatatypeMultiSelectLookup = 10,
        MFDatatypeInteger64 = 11,
        MFDatatypeFILETIME = 12,
        MFDatatypeMultiLineText = 13,
        MFDatatypeACL = 14
    }

    public enum MFConditionType
    {
        MFConditionTypeEqual = 1,
        MFConditionTypeNotEqual = 2,
        MFConditionTypeGreaterThanOrEqual = 5,
        MFConditionTypeContains = 7,
        MFConditionTypeStartsWith = 9,
        MFConditionTypeMatchesWildcardPattern = 11
    }

    public enum MFStatusType
    {
        MFStatusTypeDeleted = 5,
        MFStatusTypeObjectTypeID = 6
    }

    public enum MFParentChildBehavior
    {
        MFParentChildBehaviorNone = 0
    }

    [Flags]
    public enum MFSearchFlags
    {
        MFSearchFlagNone = 0,
        MFSearchFlagReturnLatestVisibleVersion = 2,
        MFSearchFlagReturnLatestVisibleObject = 0x10000
    }

    [Flags]
    public enum MFFullTextSearchFlags
    {
        MFFullTextSearchFlagKeywords = 0x80000,
        MFFullTextSearchFlagAfterConfigureLastUsed = 0x100000,
        MFFullTextSearchFlagMetadata = 0x10000000,
        MFFullTextSearchFlagContents = 0x20000000
    }

    public enum MFBuiltInObjectType
    {
        MFBuiltInObjectTypeDocument = 0,
        MFBuiltInObjectTypeEmail = 20,
        MFBuiltInObjectTypeEmailMessage = 20,
        MFBuiltInObjectTypeEmailConversation = 21
    }

    public enum MFBuiltInPropertyDef
    {
        MFBuiltInPropertyDefNameOrTitle = 0,
        MFBuiltInPropertyDefCreated = 20,
        MFBuiltInPropertyDefLastModified = 21,
        MFBuiltInPropertyDefIsSavedAsSFD = 22,
        MFBuiltInPropertyDefLastModifiedBy = 23,
        MFBuiltInPropertyDefCreatedBy = 25,
        MFBuiltInPropertyDefDeletionDate = 27,
        MFBuiltInPropertyDefAccessedByMe = 81,
        MFBuiltInPropertyDefMessageID = 83,
        MFBuiltInPropertyDefEmailMessageID = 83,
        MFBuiltInPropertyDefClass = 100,
        MFBuiltInPropertyDefConversationID = 110,
        MFBuiltInPropertyDefSentOn = 111,
        MFBuiltInPropertyDefReceivedOn = 112
    }

    public enum MFUpdateType
    {
        MFUpdateTypeNormal = 0,
        MFUpdateTypeStatic = 0
    }

    public enum MFObjectWindowMode
    {
        MFObjectWindowModeCreateDetached = 5
    }

    public enum MFObjectWindowResultCode
    {
        MFObjectWindowResultCodeDefault = 0,
        MFObjectWindowResultCodeCancel = 1,
        MFObjectWindowResultCodeOKToAll = 2,
        MFObjectWindowResultCodeSkipRemaining = 3
    }

    public enum MFLicenseType
    {
        MFLicenseTypeNone = 0,
        MFLicenseTypeNamedUserLicense = 1,
        MFLicenseTypeConcurrentUserLicense = 2,
        MFLicenseTypeReadOnlyLicense = 3
    }

    public enum MFNamedValueType
    {
        MFUserDefinedValue = 4
    }

    public enum MFLatestSpecificBehavior
    {
        MFLatestSpecificBehaviorSpecific = 1
    }

    public enum MFExternalDBRefreshType
    {
        MFExternalDBRefreshTypeNone = 0
    }

    public enum MFValueListItemPropertyDef
    {
        MFValueListItemPropertyDefID = 1
    }
}
