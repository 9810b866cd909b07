// Plays Outlook's part for the add-in on this machine, and no more: it opens a mailbox folder with
// the Outlook stand-in, starts the add-in, loads its ribbons and does, for each action on the
// command line, what Outlook would.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using IxreDex;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public static class Program
    {
        public static readonly string[] RibbonIds = { "Microsoft.Outlook.Explorer", "Microsoft.Outlook.Mail.Read", "Microsoft.Outlook.Mail.Compose" };

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: OutlookHost <mailbox folder> [ribbon | select <mail> | open <mail> | click <control id> | menu <control id> | receive <.eml> | send | tick]...");
                return 2;
            }

            GiveUserSettings();
            var context = new HostSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            User.Answers(1);

            var application = new Outlook.Application(args[0]);
            var addIn = new ThisAddIn(application);
            addIn.ThisAddIn_Startup(application, EventArgs.Empty);
            // Office asks for the ribbon through COM; its interfaces are the add-in's own embedded
            // types, so the host calls them by name.
            var ribbon = Call(addIn, "CreateRibbonExtensibilityObject");
            var ribbons = RibbonIds.ToDictionary(id => id, id => XDocument.Parse((string)Call(ribbon, "GetCustomUI", id)));
            foreach (var onLoad in ribbons.Values.Select(xml => (string)xml.Root.Attribute("onLoad")).Distinct())
            {
                Call(ribbon, onLoad, OfficeObject.RibbonUI());
            }

            XDocument lastMenu = null;
            for (int i = 1; i < args.Length; i++)
            {
                var action = args[i];
                var argument = action == "ribbon" || action == "send" || action == "tick" ? null : args[++i];
                Console.WriteLine($"> {action} {argument}".TrimEnd());
                switch (action)
                {
                    case "ribbon":
                        foreach (var view in ribbons)
                        {
                            Console.WriteLine(view.Key);
                            foreach (var control in view.Value.Descendants().Where(e => e.Attribute("id") != null))
                            {
                                var id = (string)control.Attribute("id");
                                var label = control.Attribute("getLabel") == null ? null : Call(ribbon, (string)control.Attribute("getLabel"), OfficeObject.RibbonControl(id, null));
                                var enabled = control.Attribute("getEnabled") == null ? null : Call(ribbon, (string)control.Attribute("getEnabled"), OfficeObject.RibbonControl(id, null));
                                Console.WriteLine($"  {control.Name.LocalName} {id}: \"{label}\"{(enabled == null ? "" : (bool)enabled ? " enabled" : " disabled")}");
                            }
                        }
                        break;
                    case "select":
                        var explorer = application.ActiveExplorer();
                        explorer.Activate();
                        explorer.ClearSelection();
                        explorer.AddToSelection(application.Session.GetItemFromID(argument));
                        break;
                    case "open":
                        ((Outlook.MailItem)application.Session.GetItemFromID(argument)).Display();
                        break;
                    case "click":
                        var button = ribbons.Values.Append(lastMenu).Where(xml => xml != null).SelectMany(xml => xml.Descendants()).First(e => (string)e.Attribute("id") == argument);
                        Print(Call(ribbon, (string)button.Attribute("onAction"), OfficeObject.RibbonControl(argument, (string)button.Attribute("tag") ?? string.Empty)));
                        break;
                    case "menu":
                        var menu = ribbons.Values.SelectMany(xml => xml.Descendants()).First(e => (string)e.Attribute("id") == argument);
                        var content = (string)Call(ribbon, (string)menu.Attribute("getContent"), OfficeObject.RibbonControl(argument, null));
                        Console.WriteLine(content);
                        lastMenu = string.IsNullOrEmpty(content) ? null : XDocument.Parse(content);
                        break;
                    case "receive":
                        application.DeliverMail(argument);
                        break;
                    case "send":
                        ((Outlook.MailItem)application.ActiveInspector().CurrentItem).Send();
                        break;
                    case "tick":
                        addIn.FilingQueueTimer_Tick();
                        addIn.DeltaSyncTimer_Tick();
                        break;
                    default:
                        Console.Error.WriteLine($"unknown action {action}");
                        return 2;
                }

                context.RunUntilIdle();
            }

            Console.WriteLine("> quit");
            application.Quit();
            context.RunUntilIdle();
            return 0;
        }

        /// <summary>
        /// The user's saved settings, the first time: what the Options dialog would have saved,
        /// from this program's configuration.
        /// </summary>
        private static void GiveUserSettings()
        {
            var settings = (ApplicationSettingsBase)typeof(ThisAddIn).Assembly.GetType("IxreDex.Properties.Settings").GetProperty("Default").GetValue(null);
            if (string.IsNullOrEmpty((string)settings["DefaultVaultId"]))
            {
                // Mono saves a setting that still has its default value as empty, so each one is
                // given its value first.
                foreach (SettingsProperty property in settings.Properties)
                {
                    settings[property.Name] = settings[property.Name];
                }

                foreach (string name in ConfigurationManager.AppSettings)
                {
                    settings[name] = Convert.ChangeType(ConfigurationManager.AppSettings[name], settings.Properties[name].PropertyType, CultureInfo.InvariantCulture);
                }

                settings.Save();
            }
        }

        public static object Call(object target, string method, params object[] arguments)
        {
            try
            {
                return (target.GetType().GetMethod(method) ?? throw new MissingMethodException(target.GetType().Name, method)).Invoke(target, arguments);
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException;
            }
        }

        /// <summary>
        /// Waits for a callback that returns its work as a task, and prints what it gives back.
        /// </summary>
        private static void Print(object result)
        {
            if (result is Task task)
            {
                task.GetAwaiter().GetResult();
            }
            else if (result != null)
            {
                Console.WriteLine(result);
            }
        }
    }

    /// <summary>
    /// Where Outlook runs the add-in's continuations and raises its events. Like an Office thread
    /// with no synchronization context of its own, the work runs on the thread pool, so a callback
    /// may block on a task; it counts the add-in's async void callbacks and the posted work, so
    /// that each action ends when all of its work has.
    /// </summary>
    public class HostSynchronizationContext : SynchronizationContext
    {
        private int pending;

        public override void Post(SendOrPostCallback d, object state)
        {
            OperationStarted();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                SetSynchronizationContext(this);
                try
                {
                    d(state);
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"error: {exception}");
                }
                finally
                {
                    OperationCompleted();
                }
            });
        }

        public override void OperationStarted()
        {
            lock (this)
            {
                pending++;
            }
        }

        public override void OperationCompleted()
        {
            lock (this)
            {
                pending--;
                Monitor.PulseAll(this);
            }
        }

        public void RunUntilIdle()
        {
            lock (this)
            {
                while (pending > 0)
                {
                    Monitor.Wait(this);
                }
            }
        }
    }

    /// <summary>
    /// Office's own ribbon objects that it hands to the callbacks. The add-in declares their
    /// interfaces as embedded interop types, which another assembly can't name, so they are made
    /// here at run time from the add-in's declarations.
    /// </summary>
    public class OfficeObject : RealProxy
    {
        private readonly Func<string, object> answer;

        private OfficeObject(string interfaceName, Func<string, object> answer)
            : base(typeof(ThisAddIn).Assembly.GetType(interfaceName))
        {
            this.answer = answer;
        }

        public static object RibbonControl(string id, string tag) =>
            new OfficeObject("Microsoft.Office.Core.IRibbonControl", member => member == "get_Id" ? id : member == "get_Tag" ? tag : null).GetTransparentProxy();

        public static object RibbonUI() =>
            new OfficeObject("Microsoft.Office.Core.IRibbonUI", member => { Console.WriteLine("ribbon invalidated"); return null; }).GetTransparentProxy();

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            return new ReturnMessage(answer(call.MethodName), null, 0, call.LogicalCallContext, call);
        }
    }
}
