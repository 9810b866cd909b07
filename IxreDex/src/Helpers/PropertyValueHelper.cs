/*
 * Extension methods for M-Files property values: Try-style reads of lookup values that turn any
 * exception into false, and a scan of a property collection by definition ID.
 */
using MFilesAPI;
using System;

namespace IxreDex.Helpers
{
    public static class PropertyValueHelper
    {
        /// <summary>
        /// Returns false with a null value both when the read throws, for any exception type, and
        /// when it yields null.
        /// </summary>
        public static bool TryGetValueAsLookup(this PropertyValue propertyValue, out Lookup value)
        {
            try
            {
                value = propertyValue.TypedValue.GetValueAsLookup();
                return value is object;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Same contract as TryGetValueAsLookup, for multi-select lookups.
        /// </summary>
        public static bool TryGetValueAsLookups(this PropertyValue propertyValue, out Lookups value)
        {
            try
            {
                value = propertyValue.TypedValue.GetValueAsLookups();
                return value is object;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Scans the collection in order and returns the first value with that definition ID.
        /// Returns null when none matches or the collection is empty.
        /// </summary>
        public static PropertyValue SearchForPropertyLocal(this PropertyValues propertyValues, int propertyDef)
        {
            foreach (PropertyValue singlePropertyValue in propertyValues)
            {
                if (singlePropertyValue.PropertyDef == propertyDef)
                {
                    return singlePropertyValue;
                }
            }

            return null;
        }
    }
}
