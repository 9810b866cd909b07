using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading;
using IxreDex.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OutlookHost;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxreDex.Tests
{
    /// <summary>
    /// The add-in as the Outlook host starts it, on copies of the example mailbox and of the vault
    /// replacement's data, with the example user's settings: the sample vault, its Email class
    /// and one recent destination, the customer Contoso Ltd.
    /// </summary>
    public sealed class AddIn : IDisposable
    {
        public const string VaultId = "{5B6E1C2A-8F3D-4A7B-9C1E-2D4F6A8B0C13}";
        public const string VaultName = "IxreDex Sample Vault";
        public const int EmailClass = 2;
        public const int CustomerType = 101;
        public const int Contoso = 1;
        public const int CustomerProperty = 1030;

        private readonly string folder = Path.Combine(Path.GetTempPath(), "IxreDex.Tests", Guid.NewGuid().ToString("N"));
        private readonly HostSynchronizationContext context = new HostSynchronizationContext();
        private object ribbon;

        public AddIn(Action<AddIn> before = null)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(Path.Combine(bin, "mailbox"), "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(Mailbox, file.Substring(Path.Combine(bin, "mailbox").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            File.Copy(Path.Combine(bin, "vaults.json"), DataFile);
            Environment.SetEnvironmentVariable("IXREDEX_MFILES_DATA", DataFile);
            ResetSettings();
            ForgetCaches();
            before?.Invoke(this);

            SynchronizationContext.SetSynchronizationContext(context);
            Application = new Outlook.Application(Mailbox);
            ThisAddIn = new ThisAddIn(Application);
            ThisAddIn.ThisAddIn_Startup(Application, EventArgs.Empty);
        }

        public string Mailbox => Path.Combine(folder, "mailbox");

        public string DataFile => Path.Combine(folder, "vaults.json");

        public Outlook.Application Application { get; }

        public ThisAddIn ThisAddIn { get; }

        internal Properties.Settings Settings => Properties.Settings.Default;

        /// <summary>
        /// The ribbon as Office gets it; its callbacks are called by name, as Office calls them.
        /// </summary>
        public object Ribbon => ribbon ?? (ribbon = Program.Call(ThisAddIn, "CreateRibbonExtensibilityObject"));

        public Outlook.MailItem Mail(string entryId) => (Outlook.MailItem)Application.Session.GetItemFromID(entryId);

        public Outlook.MailItem Select(string entryId)
        {
            var mail = Mail(entryId);
            Application.ActiveExplorer().Activate();
            Application.ActiveExplorer().ClearSelection();
            Application.ActiveExplorer().AddToSelection(mail);
            return mail;
        }

        /// <summary>
        /// Calls a ribbon callback for a control with that id and tag, and waits for its work.
        /// </summary>
        public object Click(string callback, string controlId, string tag = "")
        {
            var result = Program.Call(Ribbon, callback, OfficeObject.RibbonControl(controlId, tag));
            WaitForWork();
            return result;
        }

        /// <summary>
        /// Runs on Outlook's side, then waits for the add-in's work that it started.
        /// </summary>
        public void Do(Action outlook)
        {
            outlook();
            WaitForWork();
        }

        public void WaitForWork() => context.RunUntilIdle();

        /// <summary>
        /// Writes a plain mail under the test's folder, e.g. "mailbox/Sent Items/note.eml".
        /// </summary>
        public string WriteMail(string path, string headers, string body = "Hello.")
        {
            path = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, headers.Replace("\n", "\r\n") + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" + body + "\r\n");
            return path;
        }

        /// <summary>
        /// The vault's objects of a type, as the data file holds them now.
        /// </summary>
        public JObject[] Objects(int type) => Data()["vaults"][0]["objects"].Cast<JObject>().Where(o => (int)o["type"] == type).ToArray();

        public static JToken Property(JObject vaultObject, int propertyDef) => vaultObject["properties"].FirstOrDefault(p => (int)p["def"] == propertyDef)?["value"];

        public JObject Email(string messageId) => Objects(20).SingleOrDefault(o => (string)Property(o, 83) == messageId);

        /// <summary>
        /// Changes the vault's data as another client or the vault's administrator would.
        /// </summary>
        public void EditData(Action<JObject> edit)
        {
            var data = Data();
            edit(data);
            File.WriteAllText(DataFile, data.ToString(Formatting.Indented));
        }

        public static string Incoming(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "incoming", name);

        public FilingObjectDto ContosoRecent() =>
            ThisAddIn.RecentService.GetRecentByIdAsync(VaultId, CustomerType, Contoso, CancellationToken.None).Result;

        public void Dispose()
        {
            Application.Quit();
            WaitForWork();
            SynchronizationContext.SetSynchronizationContext(null);
            Environment.SetEnvironmentVariable("IXREDEX_MFILES_DATA", null);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// What the add-in keeps in memory from a former start: each test is a new Outlook.
        /// </summary>
        private static void ForgetCaches()
        {
            foreach (var entry in MemoryCache.Default.ToList())
            {
                MemoryCache.Default.Remove(entry.Key);
            }

            ((IDictionary)typeof(Services.RecentService).GetField("cachedRecentList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        private JObject Data() => JObject.Parse(File.ReadAllText(DataFile));

        /// <summary>
        /// Every setting gets its default value (each one is set: Mono saves a setting that still
        /// has its default as empty), then the example user's values.
        /// </summary>
        private void ResetSettings()
        {
            foreach (SettingsProperty property in Settings.Properties)
            {
                Settings[property.Name] = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString((string)property.DefaultValue);
            }

            Settings.DefaultVaultId = VaultId;
            Settings.DefaultEmailClassId = EmailClass;
            Settings.RecentFilingObjectListJson = JsonConvert.SerializeObject(new[] { new SerializableRecentFilingObjectDto { Id = Contoso, ObjectTypeId = CustomerType, VaultId = VaultId, TimeAddedUtc = DateTime.UtcNow.AddDays(-1) } });
            Settings.Save();
        }
    }
}
