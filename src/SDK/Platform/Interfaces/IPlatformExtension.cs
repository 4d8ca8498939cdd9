/*
 * What a platform pairs with the host for each of its devices: an extension shown in a UX
 * category.
 */
using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    public interface IPlatformExtension {
        Definitions.DeviceUxCategory UxCategory { get; }
    }
}
