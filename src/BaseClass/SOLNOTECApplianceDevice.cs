/*
 * An appliance as the controller's app shows it: a type, a status with its text and stage, the
 * details lines, the alerts it can raise, and the start, stop, settings and commands the user can
 * run. A concrete appliance publishes its state into these members and overrides the user actions.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECApplianceStatus { offline, running, paused, finished, off, unknown, idle }

    // A command the user can run, such as Restart
    public class SOLNOTECApplianceCommand
    {
        public string id { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public string icon { get; set; } = string.Empty;
        public bool enabled { get; set; }
    }

    // A setting the user can change: a switch (isOn) or, with isNumber, a value within min to max
    public class SOLNOTECApplianceSetting
    {
        public string id { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public bool isOn { get; set; }
        public bool isNumber { get; set; }
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; } = 1;
        public string units { get; set; } = string.Empty;
        public double value { get; set; }
        public bool enabled { get; set; }
    }

    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        public string applianceType { get; set; } = string.Empty;
        public bool hasStage { get; set; }
        public bool hasStart { get; set; }
        public bool hasStop { get; set; }

        public List<string> alerts { get; set; } = new List<string>();
        public List<SOLNOTECApplianceCommand> commands { get; set; } = new List<SOLNOTECApplianceCommand>();
        public List<SOLNOTECApplianceSetting> settings { get; set; } = new List<SOLNOTECApplianceSetting>();

        public bool isOn { get; set; }
        public string stage { get; set; } = string.Empty;
        public SOLNOTECApplianceStatus status { get; set; } = SOLNOTECApplianceStatus.unknown;
        public string statusText { get; set; } = string.Empty;
        public bool canControl { get; set; }
        public bool canStart { get; set; }
        public bool canStop { get; set; }
        public List<string> details { get; set; } = new List<string>();

        // Running follows the status
        public bool isRunning
        {
            get { return status == SOLNOTECApplianceStatus.running; }
        }

        public string lastAlert { get; set; } = string.Empty;
        public DateTime lastAlertTime { get; set; }

        // User actions: a concrete appliance overrides the ones it supports
        public virtual void setStart()
        {
            onConsole?.Invoke("SOLNOTECApplianceDevice.setStart() " + Name);
        }

        public virtual void setStop()
        {
            onConsole?.Invoke("SOLNOTECApplianceDevice.setStop() " + Name);
        }

        public virtual void setSetting(string id, bool on)
        {
            onConsole?.Invoke("SOLNOTECApplianceDevice.setSetting() " + Name + " " + id + " " + on);
        }

        public virtual void setSettingValue(string id, double value)
        {
            onConsole?.Invoke("SOLNOTECApplianceDevice.setSettingValue() " + Name + " " + id + " " + value);
        }

        public virtual void setCommand(string id)
        {
            onConsole?.Invoke("SOLNOTECApplianceDevice.setCommand() " + Name + " " + id);
        }
    }
}
