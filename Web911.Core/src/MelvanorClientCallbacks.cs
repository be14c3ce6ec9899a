/*
 * Callback signatures for reporting a channel's open result and newly received events.
 */
using System;

namespace Web911.Core
{
    public delegate void ChannelOpenStatusCallback(string message, string clientID, Boolean connectionSuccess);
    public delegate void NewEventsReceivedCallback(object obj, string clientID, string callbackType);
}
