// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model.Conversation.AudioVideo): only the event data that Elyza 2013 names.
using System;

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public class ChannelStateChangedEventArgs : EventArgs
    {
    }
}
