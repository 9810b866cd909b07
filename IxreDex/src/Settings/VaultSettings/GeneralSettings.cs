/*
 * Holds the add-in's general vault configuration: object type and property definition IDs for
 * contact persons and customers, plus a list of email domains to ignore for each. An instance
 * comes either from the parameterless constructor, which sets only the default domain lists, or
 * from the seven-argument constructor, which NVSConverter.GetFromNVS calls with values placed by
 * each property's NVSKey order. A value of -2 marks an ID as not configured. The async helpers use
 * the configured object type IDs to look up object types in the vault and return their default or
 * owner property definitions.
 */
using MFilesAPI;
using IxreDex.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace IxreDex.Settings.VaultSettings
{
    /// <summary>
    /// Contains general settings for the addin
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class GeneralSettings
    {
        private int? domainPropDef;
        /// <summary>
        /// Semicolon-separated default entries; the trailing semicolon leaves an empty piece that
        /// RemoveEmptyEntries drops.
        /// </summary>
        private const string DefaultDomainBlacklist = "gmail.com;hotmail.com;yahoo.com;aol.com;msn.com;mail.com;gmx.com;";

        /// <summary>
        /// Represents an instance of the GeneralSettings class
        /// </summary>
        public GeneralSettings()
        {
            // Each list is split separately, so adding entries to one list never changes the
            // other.
            ContactPersonsDomainsToIgnore = DefaultDomainBlacklist.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            CustomersDomainsToIgnore = DefaultDomainBlacklist.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Parameter positions must match the Order values of the NVSKey attributes below, because
        /// GetFromNVS passes stored values by Order; the two string arguments are
        /// semicolon-separated domain lists.
        /// </summary>
        public GeneralSettings(int? contactPerson, int? email, string contactPersonsDomainsToIgnore, int? customer,
            int? domain, string customersDomainsToIgnore, bool skipAddingContactPersonProperty)
        {
            ContactPerson = contactPerson;
            Email = email;
            Customer = customer;
            Domain = domain;
            ContactPersonsDomainsToIgnore = DefaultDomainBlacklist.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            // Configured domains are appended after the defaults rather than replacing them, so
            // the defaults are always present; "a.com;;b.com" adds two entries, and duplicates are
            // kept.
            if (!string.IsNullOrWhiteSpace(contactPersonsDomainsToIgnore))
            {
                ContactPersonsDomainsToIgnore.AddRange(contactPersonsDomainsToIgnore.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
            }
            CustomersDomainsToIgnore = DefaultDomainBlacklist.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!string.IsNullOrWhiteSpace(customersDomainsToIgnore))
            {
                CustomersDomainsToIgnore.AddRange(customersDomainsToIgnore.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
            }
            SkipAddingContactPersonProperty = skipAddingContactPersonProperty;
        }

        /// <summary>
        /// The name is the storage key that GetFromNVS reads, and the order is this value's
        /// constructor argument position.
        /// </summary>
        [NVSKey("ContactPersonOT", order: 0)]
        public int? ContactPerson { get; set; }

        [NVSKey("EmailAddressPD", order: 1)]
        public int? Email { get; set; }

        [NVSKey("InternalDomainBlackList", order: 2)]
        public List<string> ContactPersonsDomainsToIgnore { get; set; }

        [NVSKey("CustomerOT", order: 3)]
        public int? Customer { get; set; }

        [NVSKey("DomainPD", order: 4)]
        public int? Domain
        {
            get
            {
                // -2 is the not-configured marker and is returned as null, so callers see the same
                // result as for a missing key.
                if (domainPropDef == -2)
                {
                    return null;
                }

                return domainPropDef;
            }

            set => domainPropDef = value;
        }

        [NVSKey("DomainBlackList", order: 5)]
        public List<string> CustomersDomainsToIgnore { get; set; }

        [NVSKey("SkipAddingContactPersonProperty", order: 6)]
        public bool SkipAddingContactPersonProperty { get; set; }

        /// <summary>
        /// True only when an ID is present and is not -2; this check protects the (int) casts in
        /// the async lookups below.
        /// </summary>
        public bool IsContactObjectTypeDefined()
        {
            return ContactPerson != null && ContactPerson != -2;
        }

        public bool IsCustomerObjectTypeDefined()
        {
            return Customer != null && Customer != -2;
        }

        public bool IsDomainDefined()
        {
            return Domain != null && Domain != -2;
        }

        /// <summary>
        /// Returns null when the contact object type is unset or the vault lookup returns null;
        /// otherwise it returns that type's default property definition.
        /// </summary>
        public async Task<int?> GetContactPersonPropertyDefinitionAsync(IVault vault)
        {
            if (!IsContactObjectTypeDefined()) return null;
            ObjType objType = await VaultHelpers.GetObjectTypeAsync(vault, (int)ContactPerson);
            if (objType == null) return null;
            return objType.DefaultPropertyDef;
        }

        /// <summary>
        /// Same lookup as the contact method above, but returns the owner property definition of
        /// the contact object type.
        /// </summary>
        public async Task<int?> GetContactOwnerPropertyDefinitionAsync(IVault vault)
        {
            if (!IsContactObjectTypeDefined()) return null;
            ObjType objType = await VaultHelpers.GetObjectTypeAsync(vault, (int)ContactPerson);
            if (objType == null) return null;
            return objType.OwnerPropertyDef;
        }

        /// <summary>
        /// Returns null when the customer object type is unset or not found; otherwise it returns
        /// the customer type's default property definition.
        /// </summary>
        public async Task<int?> GetCustomerPropertyDefinitionAsync(IVault vault)
        {
            if (!IsCustomerObjectTypeDefined()) return null;
            ObjType objType = await VaultHelpers.GetObjectTypeAsync(vault, (int)Customer);
            if (objType == null) return null;
            return objType.DefaultPropertyDef;
        }
    }
}
