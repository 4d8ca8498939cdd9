/*
 * What an SDK device is owned by: the entity it establishes its attributes, commands and events
 * on, the record of what it established, the named values and the settings of its paired device.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;

using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.BaseClass
{
    public interface ICPLLCOwner
    {
        DriverEntity Entity { get; }
        Dictionary<string, string> eDict { get; }
        CPLLCSDKNamedData namedData { get; }
        CPLLCSDKSettings Settings { get; }
    }
}
