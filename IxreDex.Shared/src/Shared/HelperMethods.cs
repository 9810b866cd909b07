/*
 * Decides whether the user is licensed by checking vault licenses, and reports each step as an
 * analytics event. IsLicensed tries the vault matching the given ID first. It then tries every
 * other connection, logged-in ones first, and stops at the first that passes. A vault passes when
 * its server reports the requested feature and the session holds a named-user license. A server
 * without that feature still passes while the license-free period has not passed.
 */
using IxreDex.Analytics;
using IxreDex.Shared.Exceptions;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace IxreDex.Shared
{
    [ExcludeFromCodeCoverage]
    public static class HelperMethods
    {
        /// <summary>
        /// The check passes only when DoesLicenseHaveFeature returns exactly this value.
        /// </summary>
        private static readonly uint OUTLOOK = 1024u;
        private static readonly DateTime LicenseFreeExpiry = new DateTime(2023, 06, 30).ToUniversalTime();
        /// <summary>
        /// Evaluated once, when the class is first used. This blocks on a network request, and the
        /// result stays fixed for the life of the process.
        /// </summary>
        private static readonly bool LicenseFreePeriodHasPassed = LicenseFreeExpiry < GetNistTime();
        private static readonly AnalyticsService analyticsService = AnalyticsService.GetInstance(null, null);
        private static readonly VaultConnectionService vaultConnectionService = VaultConnectionService.GetInstance();
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static async Task<bool> IsLicensed(string vaultId)
        {
            // The send task is not awaited, so the check goes on while the event is sent. The null
            // loggers mean send failures reach no log.
            analyticsService.CreateEvent(AnalyticsEvents.LicenseCheckInit)
                .WithProperty(AnalyticsProperties.Vault, vaultId)
                .SendAsync(null, null);

            logger.Trace("Getting vault connections.");
            // Because vaultId is supplied, the returned list already puts the matching connection
            // first.
            IEnumerable<MFilesAPI.VaultConnection> vaultConnections = await vaultConnectionService.GetVaultConnectionsAsync(vaultId);

            logger.Trace("{count} vault connections found.", vaultConnections.Count());
            // A missing match leaves defaultConnection null. LoginAndCheckLicense turns that into
            // a caught error and a false result.
            MFilesAPI.VaultConnection defaultConnection = vaultConnections.FirstOrDefault(x => x.ServerVaultGUID.Equals(vaultId, StringComparison.OrdinalIgnoreCase));
            logger.Trace("Verifying default vault connection.");
            if (await LoginAndCheckLicense(defaultConnection))
            {
                logger.Trace("Default vault {guid} is licensed.", defaultConnection.ServerVaultGUID);
                return true;
            }

            logger.Trace("Default vault {guid} is not licensed - verifying other vaults.", defaultConnection?.ServerVaultGUID);
            // The default is excluded so it is not tried twice. Sorting descending on IsLoggedIn
            // puts logged-in connections first: with default D, B logged in and A not, the order
            // is D, B, A.
            vaultConnections = vaultConnections
                .Where(x => !x.ServerVaultGUID.Equals(vaultId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.IsLoggedIn());

            foreach (var vaultConnection in vaultConnections)
            {
                logger.Trace("Checking vault {guid} for license.", vaultConnection.ServerVaultGUID);
                if (await LoginAndCheckLicense(vaultConnection))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A null connection or a login failure is caught and logged. It is then reported as a
        /// LICENSE_CHECK_ERROR event and returned as false.
        /// </summary>
        private static async Task<bool> LoginAndCheckLicense(MFilesAPI.VaultConnection vaultConnection)
        {
            try
            {
                if (vaultConnection == null)
                    throw new Exception(Shared.VaultNotFound);

                analyticsService.CreateEvent(AnalyticsEvents.LicenseCheckStart)
                    .WithProperty(AnalyticsProperties.Vault, vaultConnection.ServerVaultGUID)
                    .SendAsync(null, null);

                logger.Trace("Logging into vault {guid}.", vaultConnection.ServerVaultGUID);
                MFilesAPI.IVault vault = await vaultConnectionService.LoginAsync(vaultConnection);
                // A null vault skips both checks and falls through to the false result below.
                if (vault != null)
                {
                    logger.Trace("Checking if vault server has Outlook license feature.");
                    if (await Task.Run(() => vault.DoesLicenseHaveFeature(OUTLOOK)) == OUTLOOK)
                    {
                        logger.Trace("License feature found.");
                        vault.SessionInfo.LicenseType(out MFilesAPI.MFLicenseType licenseType, out _);
                        logger.Trace("Checking user has a named user license.");
                        // A server that has the feature but gives the user another license type
                        // returns false without consulting the free period.
                        if (licenseType == MFilesAPI.MFLicenseType.MFLicenseTypeNamedUserLicense)
                        {
                            logger.Trace("License found.");
                            analyticsService.CreateEvent(AnalyticsEvents.LicenseCheckEnd)
                                .WithProperty(AnalyticsProperties.Vault, vaultConnection.ServerVaultGUID)
                                .WithProperty(AnalyticsProperties.LicenseCheckResult, bool.TrueString)
                                .SendAsync(null, null);

                            return true;
                        }
                        else
                        {
                            logger.Trace("User does not have a named user license.");
                        }
                    }
                    else
                    {
                        logger.Trace("License feature was not found on server.");
                        // The free period applies only when the server lacks the feature entirely.
                        if (LicenseFreePeriodHasPassed == false)
                        {
                            logger.Trace("License free period is in effect.");

                            analyticsService.CreateEvent(AnalyticsEvents.LicenseCheckEnd)
                                .WithProperty(AnalyticsProperties.Vault, vaultConnection.ServerVaultGUID)
                                .WithProperty(AnalyticsProperties.LicenseCheckResult, bool.TrueString)
                                .WithProperty(AnalyticsProperties.LicenseCheckFreePeriod, bool.TrueString)
                                .SendAsync(null, null);

                            return true;
                        }
                        else
                        {
                            logger.Trace("License free period is in expired.");
                        }
                    }
                }

                analyticsService.CreateEvent(AnalyticsEvents.LicenseCheckEnd)
                    .WithProperty(AnalyticsProperties.Vault, vaultConnection.ServerVaultGUID)
                    .WithProperty(AnalyticsProperties.LicenseCheckResult, bool.FalseString)
                    .SendAsync(null, null);

                return false;
            }
            catch (Exception ex)
            {
                logger.Error("Can't login to the vault.");
                analyticsService.CreateEvent(AnalyticsEvents.LicenseCheckError)
                    .WithProperty(AnalyticsProperties.Vault, vaultConnection?.ServerVaultGUID)
                    .WithProperty(AnalyticsProperties.LicenseCheckError, ex.Message)
                    .WithProperty(AnalyticsProperties.LicenseCheckResult, bool.FalseString)
                    .SendAsync(null, null);
            }

            return false;
        }

        /// <summary>
        /// Reads the Date header of an HTTPS response as UTC. On any failure, such as no network,
        /// it falls back to the local clock's UTC time.
        /// </summary>
        private static DateTime GetNistTime()
        {
            try
            {
                WebRequest webRequest = HttpWebRequest.Create("https://www.microsoft.com");
                // The header must match exactly: day name, two-digit day, month name, four-digit
                // year, 24-hour time and the literal GMT. Any other shape throws and triggers the
                // fallback.
                return DateTime.ParseExact(webRequest.GetResponse().Headers["date"], "ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal);
            }
            catch (Exception)
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Passes through to the shared VaultConnectionService. A non-null defaultVaultId moves the
        /// matching connection to the front.
        /// </summary>
        public static async Task<IEnumerable<MFilesAPI.VaultConnection>> GetVaultConnectionsAsync(string defaultVaultId = null)
        {
            return await vaultConnectionService.GetVaultConnectionsAsync(defaultVaultId);
        }
    }
}
