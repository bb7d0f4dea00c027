/*
 * Settings are a string-keyed dictionary of untyped values, so each reader must cast values
 * itself.
 */
using System.Collections.Generic;

namespace MuteApp.PluginContracts
{
    public class PluginSettings : Dictionary<string, object>
    {
    }
}
