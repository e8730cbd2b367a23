using Microsoft.Lync.Model;
using Xunit;

namespace Elyza2013.Tests
{
    // Connecting to the Lync client and following it.
    public class ClientTests
    {
        [Fact]
        public void InitConnectsToTheRunningClientAndFindsNoneWhenItIsGone()
        {
            using (Harness h = new Harness())
            {
                Assert.Equal(Harness.Me, h.Controller.WhoAmI);
                Assert.Equal(LyncClientState.lcsSignedIn, h.Controller.ClientState);
                Assert.Equal(LyncControllerState.lcnsInitialised, h.Controller.ControllerState);

                // The controller is torn down and the client stopped before Init runs again, so
                // this Init finds no client. It is expected to report lcsNotRunning and the error
                // state.
                h.Controller.DeInit();
                LyncClient.Stop();
                h.Controller.Init();
                Assert.Equal(LyncClientState.lcsNotRunning, h.Controller.ClientState);
                Assert.Equal(LyncControllerState.lcnsError, h.Controller.ControllerState);
            }
        }

        [Fact]
        public void ClientStateChangesAreLoggedAndADisconnectLeavesTheStateUnknown()
        {
            using (Harness h = new Harness())
            {
                h.Client.ChangeState(ClientState.SignedOut);
                Assert.Equal(LyncClientState.lcsSignedOut, h.Controller.ClientState);
                Assert.Contains("My client status changed: Signed Out", h.Log);

                h.Client.ChangeState(ClientState.SignedIn);
                Assert.Contains("My client status changed: Signed In", h.Log);

                // Stopping the client under a connected controller gives lcsUnknown, unlike an
                // Init with no client, which gives lcsNotRunning.
                LyncClient.Stop();
                Assert.Equal(LyncClientState.lcsUnknown, h.Controller.ClientState);
            }
        }
    }
}
