// Working replacement of the M-Files client and vault server interop (Interop.MFilesAPI), written
// for IxreDex: the client application, its vault connections and the vault itself. Binding to a
// vault stands in for the login dialog (the user logs in). The licence never has the add-in's
// feature.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
    public class MFilesVersion
    {
        public string Display { get; internal set; }
    }

    public class MFilesClientApplication
    {
        public VaultConnections GetVaultConnections()
        {
            var connections = new VaultConnections();
            connections.Items.AddRange(Store.Current().Read(file => file.Vaults.Select(x => new VaultConnection(x.Guid, x.Name)).ToList()));
            return connections;
        }

        public MFilesVersion GetClientVersion()
        {
            return new MFilesVersion { Display = Store.Current().Read(file => file.ClientVersion) };
        }
    }

    public class VaultConnections : OneBasedCollection<VaultConnection>
    {
    }

    public class VaultConnection
    {
        internal VaultConnection(string guid, string name)
        {
            ServerVaultGUID = guid;
            Name = name;
        }

        public string ServerVaultGUID { get; }

        public string Name { get; }

        public bool IsLoggedIn() => Store.Current().Session(ServerVaultGUID).LoggedIn;

        /// <summary>Logs in as the user would in the login dialog and returns the vault.</summary>
        public IVault BindToVault(IntPtr parentWindow, bool canLogIn, bool returnNullIfCancelled)
        {
            Store store = Store.Current();
            store.Read(ServerVaultGUID, vault => vault.Guid);
            VaultSession session = store.Session(ServerVaultGUID);
            if (!session.LoggedIn && !canLogIn)
            {
                if (returnNullIfCancelled)
                {
                    return null;
                }

                throw Store.Error($"Not logged in to the vault {Name}.");
            }

            session.LoggedIn = true;
            return new Vault(ServerVaultGUID, Name);
        }
    }

    public class SessionInfo
    {
        private readonly MFLicenseType licenseType;

        internal SessionInfo(MFLicenseType licenseType)
        {
            this.licenseType = licenseType;
        }

        public void LicenseType(out MFLicenseType type, out int serialNumber)
        {
            type = licenseType;
            serialNumber = 0;
        }
    }

    public interface IVault
    {
        string Name { get; }

        bool LoggedIn { get; }

        SessionInfo SessionInfo { get; }

        ObjectTypeOperations ObjectTypeOperations { get; }

        ClassOperations ClassOperations { get; }

        PropertyDefOperations PropertyDefOperations { get; }

        ObjectOperations ObjectOperations { get; }

        ObjectPropertyOperations ObjectPropertyOperations { get; }

        ObjectSearchOperations ObjectSearchOperations { get; }

        ObjectFileOperations ObjectFileOperations { get; }

        ValueListItemOperations ValueListItemOperations { get; }

        ViewOperations ViewOperations { get; }

        NamedValueStorageOperations NamedValueStorageOperations { get; }

        string GetGUID();

        void TestConnectionToVault();

        MFilesVersion GetServerVersionOfVault();

        /// <summary>Returns the requested feature bits the licence has: never any here.</summary>
        uint DoesLicenseHaveFeature(uint feature);
    }

    /// <summary>One logged-in vault; every call goes to the shared store of its GUID.</summary>
    internal sealed class Vault : IVault
    {
        private readonly string guid;

        internal Vault(string guid, string name)
        {
            this.guid = guid;
            Name = name;
            ObjectTypeOperations = new ObjectTypeOperations(this);
            ClassOperations = new ClassOperations(this);
            PropertyDefOperations = new PropertyDefOperations(this);
            ObjectOperations = new ObjectOperations(this);
            ObjectPropertyOperations = new ObjectPropertyOperations(this);
            ObjectSearchOperations = new ObjectSearchOperations(this);
            ObjectFileOperations = new ObjectFileOperations(this);
            ValueListItemOperations = new ValueListItemOperations(this);
            ViewOperations = new ViewOperations(this);
            NamedValueStorageOperations = new NamedValueStorageOperations(this);
        }

        public string Name { get; }

        public bool LoggedIn => Store.Current().Session(guid).LoggedIn;

        public SessionInfo SessionInfo => new SessionInfo(Read(vault => vault.LicenseType));

        public ObjectTypeOperations ObjectTypeOperations { get; }

        public ClassOperations ClassOperations { get; }

        public PropertyDefOperations PropertyDefOperations { get; }

        public ObjectOperations ObjectOperations { get; }

        public ObjectPropertyOperations ObjectPropertyOperations { get; }

        public ObjectSearchOperations ObjectSearchOperations { get; }

        public ObjectFileOperations ObjectFileOperations { get; }

        public ValueListItemOperations ValueListItemOperations { get; }

        public ViewOperations ViewOperations { get; }

        public NamedValueStorageOperations NamedValueStorageOperations { get; }

        public string GetGUID() => guid;

        public void TestConnectionToVault()
        {
            Read(vault => vault.Guid);
            if (!LoggedIn)
            {
                throw Store.Error($"The session to the vault {Name} has ended.");
            }
        }

        public MFilesVersion GetServerVersionOfVault() => new MFilesVersion { Display = Read(vault => vault.ServerVersion) };

        public uint DoesLicenseHaveFeature(uint feature) => 0u;

        internal T Read<T>(Func<VaultData, T> query) => Store.Current().Read(guid, query);

        internal T Write<T>(Func<VaultData, T> change) => Store.Current().Write(guid, change);

        internal VaultSession Session => Store.Current().Session(guid);
    }
}
