/*
 * Builds toast XML from ToastData and from BTDeviceWatcher and parses it with LINQ to XML to check
 * which elements and attributes appear: the duration only for long toasts, the title before body
 * lines cut to 100 characters, selections only for a selection input, each action's attributes,
 * and the settings button on the guide toast.
 */
using System.Linq;
using System.Xml.Linq;
using GalaxyBookManager;
using Xunit;

public class ToastDataTests
{
    [Fact]
    public void DurationIsWrittenOnlyForLong()
    {
        var data = new ToastData { Duration = DurationOption.Short };
        // Short writes no duration attribute at all rather than "short".
        Assert.Null(XElement.Parse(data.GetToastXmlString()).Attribute("duration"));

        data.Duration = DurationOption.Long;
        var toast = XElement.Parse(data.GetToastXmlString());
        Assert.Equal("long", (string)toast.Attribute("duration"));
        // The root toast element carries activationType background.
        Assert.Equal("background", (string)toast.Attribute("activationType"));
    }

    [Fact]
    public void TitleComesFirstAndBodyLinesAreCutAt100Characters()
    {
        var data = new ToastData { TitleText = "Title" };
        data.BodyStrings.Add(new string('a', 150));
        data.BodyStrings.Add("short");

        var texts = XElement.Parse(data.GetToastXmlString()).Descendants("text").Select(x => x.Value).ToList();
        // The 150-character line comes out as its first 100 characters, and the shorter one is
        // unchanged.
        Assert.Equal(new[] { "Title", new string('a', 100), "short" }, texts);
    }

    [Fact]
    public void SelectionsAreWrittenOnlyForTheSelectionInputAndActionsCarryTheirAttributes()
    {
        var data = new ToastData { Input = new ToastInput { Id = "choice", Type = ToastInput.InputTypeOption.Text } };
        data.Input.Selections.Add(new ToastInputSelection { Id = "1", Content = "One" });
        data.Actions.Add(new ToastAction { Content = "Go", ActionArgs = "Go,1", ActionType = ActivationTypeOption.Foreground, HintInputId = "choice" });

        // A text input writes none of its selections.
        Assert.Empty(XElement.Parse(data.GetToastXmlString()).Descendants("selection"));

        data.Input.Type = ToastInput.InputTypeOption.Selection;
        var actions = XElement.Parse(data.GetToastXmlString()).Element("actions");
        Assert.Equal("selection", (string)actions.Element("input").Attribute("type"));
        Assert.Equal("One", (string)actions.Descendants("selection").Single().Attribute("content"));
        var action = actions.Element("action");
        // Each property maps to one attribute, and the Foreground option is written in lower case.
        Assert.Equal(new[] { "Go", "Go,1", "foreground", "choice" },
            new[] { "content", "arguments", "activationType", "hint-inputId" }.Select(x => (string)action.Attribute(x)));
        // An action whose image is not set gets no imageUri attribute.
        Assert.Null(action.Attribute("imageUri"));
    }

    [Fact]
    public void GuideToastOffersTheSettingsButton()
    {
        // Turns the guide toast's resource string into toast XML.
        var toast = XElement.Parse(BTDeviceWatcher.Instance.BuildToastXml(GalaxyBookManager.Properties.Resources.W10_SETTINGS_GALAXYBOOK_EASYPAIR_ENABLE_TOAST));

        // The guide toast has a single text element and a single action.
        Assert.StartsWith("Quick connection is on", toast.Descendants("text").Single().Value);
        var button = toast.Descendants("action").Single();
        Assert.Equal(new[] { "Go to settings", "GoToSettings" }, new[] { (string)button.Attribute("content"), (string)button.Attribute("arguments") });
    }
}
