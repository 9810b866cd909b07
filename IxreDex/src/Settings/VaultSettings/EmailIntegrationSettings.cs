/*
 * Loads the general, advanced and add-in settings from a vault through one NVSConverter, once.
 * InitAsync must finish before GetFilingTypeFromId is called, which otherwise throws.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using MFilesAPI;

namespace IxreDex.Settings.VaultSettings
{
    [ExcludeFromCodeCoverage]
    public class EmailIntegrationSettings
    {
        private readonly NVSConverter converter;
        /// <summary>
        /// Set only after all three groups load, so a failure inside InitAsync leaves it false and
        /// a later call tries again.
        /// </summary>
        private bool intialized = false;

        public GeneralSettings General { get; private set; }

        public AdvancedSettings Advanced { get; private set; }

        public AddInSettings AddIn { get; private set; }

        public EmailIntegrationSettings(IVault vault)
        {
            converter = new NVSConverter(vault);
        }

        public async Task InitAsync()
        {
            if (!intialized)
            {
                // Converter loading runs on the thread pool; the awaiting caller resumes when it
                // is done.
                await Task.Run(async () =>
                {
                    await converter.InitAsync();
                    Advanced = converter.GetFromNVS<AdvancedSettings>();
                    General = converter.GetFromNVS<GeneralSettings>();
                    AddIn = converter.GetFromNVS<AddInSettings>();
                    intialized = true;
                });
            }
        }

        public string GetFilingTypeFromId(int id)
        {
            if (!intialized)
            {
                throw new Exception("EmailIntegrationSettings not initialized.");
            }

            // Primary is checked first, then secondary, then the additional list, e.g. an id equal
            // to both primary and secondary gives "PRIMARY". A null primary or secondary never
            // equals an int id, so it is skipped.
            return id == AddIn.PrimaryFilingObjectType ?
                 "PRIMARY" :
                 id == AddIn.SecondaryFilingObjectType ?
                 "SECONDARY" :
                 AddIn.AdditionalFilingObjectTypes.Contains(id) ?
                 "ADDITIONAL" :
                 "UNKNOWN";
        }
    }
}
