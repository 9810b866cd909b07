/*
 * Gives async access to the desktop vault client: it lists the configured vault connections, logs
 * into one, and resolves a vault ID to a vault whose connection has been tested. Blocking client
 * calls run on the thread pool. Client failures surface as MFilesClientConnectionException with a
 * localized message. GetInstance hands out one lazily created instance, but the public constructor
 * allows others, each with its own client application object.
 */
using MFilesAPI;
using IxreDex.Analytics;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxreDex.Shared
{
    public class VaultConnectionService
    {
        private static VaultConnectionService VaultConnectionServiceSingleton = null;
        private readonly AnalyticsService analyticsService = AnalyticsService.GetInstance(null, null);
        public MFilesClientApplication ClientApplication { get; private set; }
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public VaultConnectionService()
        {
            this.ClientApplication = new MFilesClientApplication();
        }

        public static VaultConnectionService GetInstance()
        {
            if (VaultConnectionServiceSingleton == null)
            {
                VaultConnectionServiceSingleton = new VaultConnectionService();
            }
            return VaultConnectionServiceSingleton;
        }

        /// <summary>
        /// A null connection throws ArgumentNullException before the try, so that case escapes
        /// without being wrapped.
        /// </summary>
        public async Task<IVault> LoginAsync(VaultConnection vaultConnection)
        {
            if (vaultConnection == null)
            {
                logger.Trace("Attempted to log into a vault connection that doesn't exist.");
                throw new ArgumentNullException(nameof(vaultConnection));
            }

            try
            {
                logger.Debug("Connecting to the vault with ID = {vaultId}", vaultConnection.ServerVaultGUID);
                // The active window handle and two true flags go straight to BindToVault. The
                // result is returned unchanged, and callers check it for null.
                return await Task.Run(() => vaultConnection.BindToVault(ExternalDLLHelper.GetActiveWindow(), true, true));
            }
            catch (Exception ex)
            {
                throw new Exceptions.MFilesClientConnectionException(ResourceHelper.GetResource("MFilesClientConnectionExceptionText"), ex);
            }
        }

        /// <summary>
        /// Attempts to get a vault by its ID.
        /// </summary>
        /// <param name="vaultId">The vault ID.</param>
        /// <returns>The vault object.</returns>
        /// <exception cref="Exceptions.MFilesClientConnectionException">Thrown when vault can't be found, or can't be opened.</exception>
        public async Task<IVault> GetVaultAsync(string vaultId)
        {
            logger.Trace("Getting vault connection for {vaultId}.", vaultId);
            // Matching on the server vault GUID ignores case, so differently cased IDs find the
            // same connection.
            VaultConnection vaultConnection = (await GetVaultConnectionsAsync()).FirstOrDefault(x => x.ServerVaultGUID.Equals(vaultId, StringComparison.OrdinalIgnoreCase));

            if (vaultConnection == null)
            {
                throw new Exceptions.MFilesClientConnectionException(ResourceHelper.GetResource("VaultNotFound"));
            }

            // Login failures arrive already wrapped by LoginAsync and propagate unchanged.
            IVault vault = await LoginAsync(vaultConnection);
            if (vault == null || !vault.LoggedIn)
            {
                throw new Exceptions.MFilesClientConnectionException(ResourceHelper.GetResource("CantLoginToVault"));
            }

            try
            {
                // A vault can report LoggedIn yet fail this round trip. The original exception is
                // logged only at Debug and replaced by one without an inner exception.
                vault.TestConnectionToVault();
            }
            catch (Exception ex)
            {
                logger.Debug(ex, ResourceHelper.GetResource("CantLoginToVault"));
                throw new Exceptions.MFilesClientConnectionException(ResourceHelper.GetResource("CantLoginToVault"));
            }

            return vault;
        }

        public async Task<IEnumerable<VaultConnection>> GetVaultConnectionsAsync(string defaultVaultId = null)
        {
            try
            {
                if (defaultVaultId == null)
                {
                    // Without a default ID, the cast sequence is returned without being
                    // materialized into a list.
                    return await Task.Run(() => ClientApplication.GetVaultConnections().Cast<VaultConnection>());
                }
                else
                {
                    // OrderByDescending on the match flag is a stable sort, so the match moves
                    // first and the rest keep their order. For example, A, B, C with default B
                    // become B, A, C, and ToList fixes that order.
                    return (await Task.Run(() => ClientApplication.GetVaultConnections().Cast<VaultConnection>()))
                        .OrderByDescending(a => a.ServerVaultGUID.Equals(defaultVaultId, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, ResourceHelper.GetResource("MFilesClientConnectionExceptionText"));
                throw new Exceptions.MFilesClientConnectionException(ResourceHelper.GetResource("MFilesClientConnectionExceptionText"), ex);
            }
        }

        public MFilesVersion GetClientVersion() => this.ClientApplication.GetClientVersion();
    }
}
