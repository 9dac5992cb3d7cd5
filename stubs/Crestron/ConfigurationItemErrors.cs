// Stands in for the Crestron Home driver SDK (no package is served): configuration item id to
// error message.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}
