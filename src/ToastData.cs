/*
 * Builds the XML text of a Windows toast notification from plain settable objects. ToastData holds
 * the content, and GetToastXmlString turns it into a toast element with launch, duration,
 * activation and scenario attributes. Inside that it writes a visual/binding element holding text
 * and images, then an optional audio element and an optional actions element. Enum values become
 * attribute text by lower-casing their first letter. Each call rebuilds the whole tree, so
 * properties can be changed between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GalaxyBookManager
{
    public class ToastData
    {
        /// <summary>
        /// Set again on every GetToastXmlString call, so it only ever holds the most recently built
        /// tree.
        /// </summary>
        XElement _toast;

        // toast element
        public string LaunchArgs { get; set; }
        public DurationOption Duration { get; set; }
        public ActivationTypeOption LaunchType { get; set; }
        public ScenarioOption Scenario { get; set; }

        // binding element
        public string TitleText { get; set; }
        public List<string> BodyStrings { get; set; }
        public List<ToastImage> Images { get; set; }

        // actions element
        public List<ToastAction> Actions { get; set; }
        public ToastInput Input { get; set; }

        // audio element
        public ToastSound Audio { get; set; }

        /// <summary>
        /// Setting LaunchType here means a new toast is Background-activated unless changed.
        /// Duration and Scenario keep their zero values, Short and Default.
        /// </summary>
        public ToastData()
        {
            Initialize();
            LaunchType = ActivationTypeOption.Background;
        }

        /// <summary>
        /// The lists start empty rather than null, so GetToastXmlString can loop over them and read
        /// Actions.Count without null checks.
        /// </summary>
        private void Initialize()
        {
            BodyStrings = new List<string>();
            Images = new List<ToastImage>();
            Actions = new List<ToastAction>();
        }

        /// <summary>
        /// XAttribute throws ArgumentNullException on a null value. LaunchArgs and the optional
        /// strings are guarded, but action Content and ActionArgs, image Source, Input.Id and
        /// selection Id and Content must be non-null.
        /// </summary>
        public string GetToastXmlString()
        {
            _toast = new XElement("toast");

            if (!string.IsNullOrEmpty(LaunchArgs))
            {
                _toast.Add(new XAttribute("launch", LaunchArgs));
            }

            // Short is left out entirely, so only a Long duration produces an attribute.
            if (Duration == DurationOption.Long)
            {
                _toast.Add(new XAttribute("duration", FirstCharToLower(Duration.ToString())));
            }

            // These two attributes are written on every call, so a default toast still carries
            // activationType="background" and scenario="default".
            _toast.Add(new XAttribute("activationType", FirstCharToLower(LaunchType.ToString())));
            _toast.Add(new XAttribute("scenario", FirstCharToLower(Scenario.ToString())));

            // visual
            XElement visual = new XElement("visual");

            // binding element
            XElement binding = new XElement("binding");
            binding.Add(new XAttribute("template", "ToastGeneric"));

            if (!string.IsNullOrEmpty(TitleText))
            {
                // Written before the body strings, so the title is always the first text element
                // in the binding.
                binding.Add(new XElement("text", TitleText));
            }

            foreach (string bodyStr in BodyStrings)
            {
                string bodyText = bodyStr;
                // Each body line is cut to its first 100 characters. A 150-character string keeps
                // characters 0 to 99 and drops the rest.
                if (bodyText.Length > 100)
                {
                    bodyText = bodyText.Substring(0, 100);
                }
                binding.Add(new XElement("text", bodyText));
            }

            foreach (var image in Images)
            {
                var element = new XElement("image");
                element.Add(new XAttribute("placement", FirstCharToLower(image.Placement.ToString())));
                element.Add(new XAttribute("src", image.Source));

                binding.Add(element);
            }

            visual.Add(binding);
            _toast.Add(visual);

            // audio element
            if (Audio != null)
            {
                // Any non-null Audio produces an audio element, even when Source is empty and both
                // flags are false, in which case it has no attributes.
                XElement audio = new XElement("audio");
                if (!string.IsNullOrEmpty(Audio.Source))
                {
                    audio.Add(new XAttribute("src", Audio.Source));
                }

                if (Audio.IsLoop)
                {
                    audio.Add(new XAttribute("loop", "true"));
                }
                if (Audio.IsSilent)
                {
                    audio.Add(new XAttribute("silent", "true"));
                }
                _toast.Add(audio);
            }

            // actions element
            if (Actions.Count > 0)
            {
                // Actions are written only when there is at least one action. With an empty
                // Actions list, Input is never written, even if it is set.
                XElement actions = new XElement("actions");

                // The input element is added before the action elements, so it comes first inside
                // actions.
                if (Input != null)
                {
                    XElement input = new XElement("input");
                    input.Add(new XAttribute("id", Input.Id));
                    input.Add(new XAttribute("type", FirstCharToLower(Input.Type.ToString())));
                    if (!string.IsNullOrEmpty(Input.PlaceHolderContent))
                    {
                        input.Add(new XAttribute("placeHolderContent", Input.PlaceHolderContent));
                    }
                    if (!string.IsNullOrEmpty(Input.Title))
                    {
                        input.Add(new XAttribute("title", Input.Title));
                    }
                    if (!string.IsNullOrEmpty(Input.DefaultInput))
                    {
                        input.Add(new XAttribute("defaultInput", Input.DefaultInput));
                    }
                    // Selections are emitted only for the Selection input type. Any entries on a
                    // Text input are ignored.
                    if (Input.Type == ToastInput.InputTypeOption.Selection)
                    {
                        foreach (ToastInputSelection selection in Input.Selections)
                        {
                            XElement selectionElem = new XElement("selection");
                            selectionElem.Add(new XAttribute("id", selection.Id));
                            selectionElem.Add(new XAttribute("content", selection.Content));
                            input.Add(selectionElem);
                        }
                    }
                    actions.Add(input);
                }

                foreach (ToastAction action in Actions)
                {
                    XElement act = new XElement("action");
                    act.Add(new XAttribute("content", action.Content));
                    act.Add(new XAttribute("arguments", action.ActionArgs));
                    act.Add(new XAttribute("activationType", FirstCharToLower(action.ActionType.ToString())));
                    if (!string.IsNullOrEmpty(action.ImageUri))
                    {
                        act.Add(new XAttribute("imageUri", action.ImageUri));
                    }
                    if (!string.IsNullOrEmpty(action.HintInputId))
                    {
                        // Links the button to an input by id. Nothing here checks that the id
                        // matches Input.Id.
                        act.Add(new XAttribute("hint-inputId", action.HintInputId));
                    }
                    actions.Add(act);
                }
                _toast.Add(actions);
            }

            return _toast.ToString();
        }

        /// <summary>
        /// Replaces every occurrence of the value's first character with its lower-case form, for
        /// example "Long" becomes "long" and "IncomingCall" becomes "incomingCall". First() throws
        /// on an empty string, but enum names are never empty.
        /// </summary>
        private string FirstCharToLower(string value)
        {
            return value.Replace(value.First(), char.ToLower(value.First()));
        }
    }

    /// <summary>
    /// Describes one image in the binding. Placement and Source become the placement and src
    /// attributes.
    /// </summary>
    public class ToastImage
    {
        public enum HintCropOption
        {
            None,
            Circle
        }

        public enum PlacementOption
        {
            AppLogoOverride,
            Inline,
            Hero
        }

        public string Source { get; set; }
        public PlacementOption Placement { get; set; }
        public HintCropOption HintCrop { get; set; }
    }

    /// <summary>
    /// One button in the actions element. Content and ActionArgs are always written. ImageUri and
    /// HintInputId are written only when non-empty.
    /// </summary>
    public class ToastAction
    {
        public string Content { get; set; }
        public string ActionArgs { get; set; }
        public ActivationTypeOption ActionType { get; set; }
        public string ImageUri { get; set; }
        public string HintInputId { get; set; }
    }

    public class ToastInput
    {
        public enum InputTypeOption
        {
            Text,
            Selection
        }

        public string Id { get; set; }
        public InputTypeOption Type { get; set; }
        public string Title { get; set; }
        public string PlaceHolderContent { get; set; }
        public string DefaultInput { get; set; }

        // For selection only
        public List<ToastInputSelection> Selections { get; set; }

        /// <summary>
        /// Selections starts as an empty list so the selection loop in GetToastXmlString works
        /// without a null check.
        /// </summary>
        public ToastInput()
        {
            Selections = new List<ToastInputSelection>();
        }
    }

    public class ToastInputSelection
    {
        public string Id { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// Audio settings. IsLoop and IsSilent add "true" attributes only when set, and a false value
    /// writes nothing.
    /// </summary>
    public class ToastSound
    {
        public string Source { get; set; }
        public bool IsLoop { get; set; }
        public bool IsSilent { get; set; }
    }

    /// <summary>
    /// Lower-cased by FirstCharToLower into activationType values such as "foreground" or
    /// "protocol".
    /// </summary>
    public enum ActivationTypeOption
    {
        Foreground,
        Background,
        Protocol,
        System
    }

    public enum DurationOption
    {
        Short,
        Long
    }

    /// <summary>
    /// Default is the zero value, so an unset Scenario is written as scenario="default".
    /// </summary>
    public enum ScenarioOption
    {
        Default,
        Alarm,
        Reminder,
        IncomingCall
    }
}
