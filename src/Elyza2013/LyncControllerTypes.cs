/*
 * The enums hold states and the EventArgs types carry them: a Lync ClientState casts straight to
 * LyncClientState by number, LyncControllerState tracks the controller, and each of the three
 * EventArgs types gets its values only through its constructor, so a handler can't change them.
 */
using System;

namespace Elyza2013
{
    // The Lync client's states, numbered as Microsoft.Lync.Model.ClientState, and two of the controller's own.
    public enum LyncClientState
    {
        lcsInvalid = Microsoft.Lync.Model.ClientState.Invalid,
        lcsUninitialized = Microsoft.Lync.Model.ClientState.Uninitialized,
        lcsSignedOut = Microsoft.Lync.Model.ClientState.SignedOut,
        lcsSigningIn = Microsoft.Lync.Model.ClientState.SigningIn,
        lcsSignedIn = Microsoft.Lync.Model.ClientState.SignedIn,
        lcsSigningOut = Microsoft.Lync.Model.ClientState.SigningOut,
        lcsShuttingDown = Microsoft.Lync.Model.ClientState.ShuttingDown,
        lcsInitializing = Microsoft.Lync.Model.ClientState.Initializing,
        /// <summary>
        /// lcsUnknown and lcsNotRunning take the two numbers after lcsInitializing, so they stay
        /// apart from every client state only while Initializing is the highest ClientState value.
        /// </summary>
        lcsUnknown,
        lcsNotRunning
    }

    public enum LyncControllerState
    {
        /// <summary>
        /// As the first member it is 0, the default value of any field of this type.
        /// </summary>
        lcnsUninitialised,
        lcnsInitialised,
        lcnsError
    }

    public class LyncClientStateChangeEventArgs : EventArgs
    {
        public LyncClientStateChangeEventArgs(LyncClientState state)
        {
            State = state;
        }

        public LyncClientState State { get; private set; }
    }

    public class LyncControllerStateChangeEventArgs : EventArgs
    {
        public LyncControllerStateChangeEventArgs(LyncControllerState state)
        {
            State = state;
        }

        public LyncControllerState State { get; private set; }
    }

    public class LoggerEventArgs : EventArgs
    {
        public LoggerEventArgs(string eventName, string eventState)
        {
            this.eventName = eventName;
            this.eventState = eventState;
        }

        public string eventName { get; private set; }

        public string eventState { get; private set; }
    }
}
