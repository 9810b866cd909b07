// Stand-in for the event interfaces and event handler delegates of the Outlook object model
// (Microsoft.Office.Interop.Outlook PIA), with the PIA's names and signatures.
namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);

    public delegate void ApplicationEvents_11_AdvancedSearchCompleteEventHandler(Search SearchObject);

    public delegate void ApplicationEvents_11_QuitEventHandler();

    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public delegate void ItemsEvents_ItemAddEventHandler(object Item);

    /// <summary>
    /// The Application events. In the PIA, Application has both a Quit() method and a Quit event,
    /// so the event is reached through this interface: ((ApplicationEvents_11_Event)app).Quit += ...
    /// </summary>
    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        event ApplicationEvents_11_NewMailExEventHandler NewMailEx;

        event ApplicationEvents_11_AdvancedSearchCompleteEventHandler AdvancedSearchComplete;

        event ApplicationEvents_11_QuitEventHandler Quit;
    }
}
