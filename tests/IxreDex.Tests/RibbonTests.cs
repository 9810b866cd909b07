/*
 * Checks the three ribbons end to end. It loads each ribbon's XML from the add-in and checks that
 * every callback name in it resolves to a public method. It then checks that every control returns
 * a non-empty label and every control with an image returns one. Last, it checks that selecting a
 * mail switches the mail-related buttons on.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace IxreDex.Tests
{
    public class RibbonTests
    {
        [Fact]
        public void EveryCallbackOfTheThreeRibbonsExistsAndSelectingAMailEnablesTheMailButtons()
        {
            using (var addIn = new AddIn())
            {
                // Each ID in RibbonIds goes through GetCustomUI, and the returned string is parsed
                // as XML.
                var ribbons = OutlookHost.Program.RibbonIds.Select(id => XDocument.Parse((string)OutlookHost.Program.Call(addIn.Ribbon, "GetCustomUI", id))).ToList();
                var controls = ribbons.SelectMany(xml => xml.Descendants()).Where(e => e.Attribute("id") != null).ToList();
                // This catches attributes such as onAction or getLabel, whose values name methods;
                // Distinct checks each name once.
                var callbacks = ribbons.SelectMany(xml => xml.Descendants().Attributes())
                    .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get"))
                    .Select(a => a.Value).Distinct();

                // GetMethod with no binding flags finds public methods only.
                Assert.All(callbacks, callback => Assert.NotNull(addIn.Ribbon.GetType().GetMethod(callback)));
                Assert.All(controls, control => Assert.False(string.IsNullOrEmpty((string)addIn.Click((string)control.Attribute("getLabel"), (string)control.Attribute("id")))));
                Assert.All(controls.Where(c => c.Attribute("getImage") != null), control => Assert.NotNull(addIn.Click((string)control.Attribute("getImage"), (string)control.Attribute("id"))));
                // With no item selected, the mail buttons are off but Options stays on.
                Assert.False(Enabled(addIn, "Home_ShowInMFilesButton"));
                Assert.True(Enabled(addIn, "OptionsButton"));

                addIn.Select("Inbox/offer.eml");

                Assert.True(Enabled(addIn, "Home_ShowInMFilesButton"));
                Assert.True(Enabled(addIn, "SaveToMFilesContextMenuButton"));
                Assert.True(Enabled(addIn, "FileEmailButton"));
                // SendAndSave stays off even with a received mail selected.
                Assert.False(Enabled(addIn, "SendAndSaveButton"));
            }
        }

        internal static bool Enabled(AddIn addIn, string controlId) => (bool)addIn.Click("GetButtonEnabledState", controlId);
    }
}
