/*
 * The switchable devices: a light (on, off and a level I, dimmable or not), a relay, a button and
 * a device with a list of buttons. Lights keep overridable actions; relays, buttons and lists are
 * handed in by their callers, so their device-specific actions stay abstract.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        // Level: 0 is off
        public int I { get; set; }
        public bool isDimmable { get; set; }
        public bool isInitialized { get; set; }

        public virtual void setOn()
        {
            onConsole?.Invoke("SOLNOTECLightDevice.setOn() " + Name);
        }

        public virtual void setOff()
        {
            onConsole?.Invoke("SOLNOTECLightDevice.setOff() " + Name);
        }

        // Applies the level held in I
        public virtual void setI()
        {
            onConsole?.Invoke("SOLNOTECLightDevice.setI() " + Name + " " + I);
        }
    }

    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }

        public abstract void setOn();
        public abstract void setOff();
    }

    // A button the controller shows; presses reach it through its paired extension
    public abstract class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
    }

    // A device with a list of named buttons, one of which the user selects
    public abstract class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public List<string> buttons { get; set; } = new List<string>();

        // Selects the named button on the device
        public abstract void select(string name);
    }
}
