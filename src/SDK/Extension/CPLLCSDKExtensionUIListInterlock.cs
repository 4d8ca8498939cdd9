/*
 * A button list in which exactly one button is selected: the first one until setMode selects
 * another by name. Current is the selected button's name.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList {
        private string currentName = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(Action<string, int> feedback, string coverType, int selectedLevel, string item, int number) : base(feedback, coverType, selectedLevel, item, number) {
        }

        public string Current { get { return currentName; } }

        // Keeps the selection while its button is still listed, else selects the first
        public override void setButtons(List<string> buttons) {
            onConsole?.Invoke($"CPLLCSDKExtensionUIListInterlock.setButtons() {Item} n:{buttons.Count}");
            base.setButtons(buttons);
            if (getNames().Count > 0) { setMode(getNames().Contains(currentName) ? currentName : getNames()[0]); }
        }

        // Selects the named button; a name the list does not hold is ignored
        public void setMode(string mode) {
            onConsole?.Invoke($"CPLLCSDKExtensionUIListInterlock.setMode() {Item} m:{mode}");
            if (!getNames().Contains(mode)) { return; }
            currentName = mode;
            foreach (string name in getNames()) { show(name, name == mode); }
        }
    }
}
