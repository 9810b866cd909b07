/*
 * Holds the filing object types and attachment options, each property tagged with an NVSKey name
 * and index. The three nullable ids read a stored -2 back as null, so -2 acts as "not set".
 * GetAllObjectTypes joins primary, secondary and additional types into one list, and the full
 * constructor removes primary and secondary from the additional list so they are not listed twice.
 * The static helper builds vault search conditions for non-deleted objects of one type whose name
 * or title matches a text.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using MFilesAPI;
using IxreDex.Helpers;

namespace IxreDex.Settings.VaultSettings
{
    [ExcludeFromCodeCoverage]
    public sealed class AddInSettings
    {
        /// <summary>
        /// Backing fields keep the raw value, -2 included; only the getters map it to null.
        /// </summary>
        private int? primaryFilingObjectType;
        private int? secondaryFilingObjectType;
        private int? defaultClass;

        [NVSKey("OAIPrimaryOT", 0)]
        public int? PrimaryFilingObjectType
        {
            // E.g. a stored -2 reads as null, 5 reads as 5 and null stays null.
            get => primaryFilingObjectType == -2 ? null : primaryFilingObjectType;
            set => primaryFilingObjectType = value;
        }

        [NVSKey("OAISecondaryOT", 1)]
        public int? SecondaryFilingObjectType
        {
            get => secondaryFilingObjectType == -2 ? null : secondaryFilingObjectType;
            set => secondaryFilingObjectType = value;
        }

        [NVSKey("OAIDefaultClass", 2)]
        public int? DefaultClass
        {
            get => defaultClass == -2 ? null : defaultClass;
            set => defaultClass = value;
        }

        [NVSKey("OAIIgnoreReqPropForAttachments", 3)]
        public bool IgnoreReqPropForAttachments { get; set; } = false;

        [NVSKey("OAIAlwaysShowMetadataCardForAttachments", 4)]
        public bool AlwaysShowMetadataCardForAttachments { get; set; } = false;

        [NVSKey("AdditionalFilingObjectTypes", 5)]
        public List<int> AdditionalFilingObjectTypes { get; set; }

        /// <summary>
        /// Order is primary, secondary, then additional, e.g. primary 101, secondary 102 and
        /// additional [103] give [101, 102, 103]. Duplicates are not removed here.
        /// </summary>
        public List<int> GetAllObjectTypes()
        {
            List<int> allTypes = new List<int>();

            if (this.PrimaryFilingObjectType.HasValue)
            {
                allTypes.Add(PrimaryFilingObjectType.Value);
            }

            if (this.SecondaryFilingObjectType.HasValue)
            {
                allTypes.Add(SecondaryFilingObjectType.Value);
            }

            allTypes.AddRange(AdditionalFilingObjectTypes);

            return allTypes;
        }

        /// <summary>
        /// Starts with an empty list so GetAllObjectTypes has something to append.
        /// </summary>
        public AddInSettings()
        {
            AdditionalFilingObjectTypes = new List<int>();
        }

        public AddInSettings(int? primaryObjectType,
            int? secondaryObjectType,
            int? defaultClass,
            bool ignoreRequiredProperties,
            bool showMetadataCard,
            List<int> additionalFilingObjectTypes)
        {
            // Primary and secondary are set before the additional list is built because the
            // removals below read them through their getters.
            PrimaryFilingObjectType = primaryObjectType;
            SecondaryFilingObjectType = secondaryObjectType;

            // Copies into a new list, so the removals below leave the caller's list untouched.
            AdditionalFilingObjectTypes = new List<int>();
            if (additionalFilingObjectTypes != null
                && additionalFilingObjectTypes.Count > 0)
            {
                AdditionalFilingObjectTypes.AddRange(additionalFilingObjectTypes);

                // List.Remove drops only the first match, e.g. [5, 7, 5] with primary 5 becomes
                // [7, 5]. A primary of -2 reads as null, so -2 is not removed.
                if (PrimaryFilingObjectType.HasValue)
                {
                    AdditionalFilingObjectTypes.Remove(PrimaryFilingObjectType.Value);
                }

                if (SecondaryFilingObjectType.HasValue)
                {
                    AdditionalFilingObjectTypes.Remove(SecondaryFilingObjectType.Value);
                }
            }

            DefaultClass = defaultClass;
            IgnoreReqPropForAttachments = ignoreRequiredProperties;
            AlwaysShowMetadataCardForAttachments = showMetadataCard;
        }

        public static SearchConditions GetSearchByTextAndObjectTypeConditions(int? objectTypeId, string searchText)
        {
            // A null or negative id, -2 included, gives null instead of conditions, so callers
            // must handle null.
            if (!objectTypeId.HasValue || objectTypeId < 0)
                return null;

            // Each Add with index -1 appends, so the three conditions follow in the order written.
            SearchConditions metadataStructureSearchConditions = new SearchConditionsClass();

            // Deleted = false.
            metadataStructureSearchConditions.Add(-1, VaultHelpers.CreateSearchCondition(
                MFConditionType.MFConditionTypeEqual,
                MFStatusType.MFStatusTypeDeleted,
                MFDataType.MFDatatypeBoolean,
                false));

            // Filter by the object type.
            metadataStructureSearchConditions.Add(-1, VaultHelpers.CreateSearchCondition(
                MFConditionType.MFConditionTypeEqual,
                MFStatusType.MFStatusTypeObjectTypeID,
                MFDataType.MFDatatypeLookup,
                objectTypeId.Value));

            // Filter by the text search.
            metadataStructureSearchConditions.Add(-1, VaultHelpers.CreatePropertyTextSearchCondition(
                searchText,
                (int) MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle,
                MFDataType.MFDatatypeText));

            return metadataStructureSearchConditions;
        }
    }
}
