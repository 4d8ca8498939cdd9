/*
 * A list of named buttons as an entity shows it: each button, up to the list's number, is shown
 * under "{item} {name}" through the feedback callback with its level, selectedLevel when it is
 * selected and 0 when not. This list selects none; an interlock list selects exactly one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList {
        private Action<string, int> feedbackAction;
        private int buttonLevel;
        private string itemName;
        private int buttonCount;
        private List<string> buttonNames = new List<string>();

        public Action<string> onConsole;

        // coverType is the paired device's cover type; the list shows levels whatever it is.
        public CPLLCSDKExtensionUIButtonList(Action<string, int> feedback, string coverType, int selectedLevel, string item, int number) {
            setFeedback(feedback);
            buttonLevel = selectedLevel;
            itemName = item;
            buttonCount = number;
        }

        private Action<string, int> getFeedback() { return feedbackAction; }
        private void setFeedback(Action<string, int> value) { feedbackAction = value; }

        // The list's name, which is also the name of the command that selects a button
        public string Item { get { return itemName; } }

        protected List<string> getNames() { return buttonNames; }
        private void setNames(List<string> value) { buttonNames = value; }

        // Takes the buttons, at most number of them, and shows them unselected
        public virtual void setButtons(List<string> buttons) {
            onConsole?.Invoke($"CPLLCSDKExtensionUIButtonList.setButtons() {itemName} n:{buttons.Count}");
            setNames(buttons.Take(buttonCount).ToList());
            foreach (string name in getNames()) { show(name, false); }
        }

        protected void show(string name, bool selected) {
            getFeedback()?.Invoke($"{itemName} {name}", selected ? buttonLevel : 0);
        }
    }
}
