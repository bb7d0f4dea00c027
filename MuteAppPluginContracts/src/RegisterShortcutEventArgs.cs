/*
 * Event args bundling a shortcut string, an id and an EventHandler to call; the constructor sets
 * all three, and the private setters keep them read-only to other code.
 */
using System;

namespace MuteApp.PluginContracts
{
    public class RegisterShortcutEventArgs : EventArgs
    {
        public RegisterShortcutEventArgs(string _shortcut, string _id, EventHandler _method)
        {
            shortcut = _shortcut;
            id = _id;
            callmethod = _method;
        }

        public string shortcut { get; private set; }
        public string id { get; private set; }
        public EventHandler callmethod { get; private set; }
    }
}
