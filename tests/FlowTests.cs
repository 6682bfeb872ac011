/*
 * ConnectionFlow, the wizard's step machine: the USB route from Method to Connected, each step
 * held until its own readiness flag is set, and the back, reset and view moves.
 */
using System;
using System.Linq;
using Xunit;

namespace TabletBridge.Tests
{
    [Collection(Sandbox.Name)]
    public sealed class FlowTests
    {
        [Fact]
        public void UsbRouteAdvancesStepByStepAsEachCheckPasses()
        {
            // Leaving Method needs only a chosen kind, with no readiness flag.
            var flow = new ConnectionFlow();
            flow.SelectKind(ConnectionKind.Usb);
            Assert.True(flow.GoNext());
            // The flags are listed in the same order as the steps, and Zip pairs each step with
            // the flag that releases it.
            var checks = new Action[] { () => flow.ToolsReady = true, () => flow.DeviceReady = true, () => flow.PermissionReady = true, () => flow.DisplayReady = true, () => flow.HasSession = true };
            foreach (var (step, check) in new[] { FlowStep.Prepare, FlowStep.Attach, FlowStep.Authorize, FlowStep.Display, FlowStep.Pair }.Zip(checks, (s, c) => (s, c)))
            {
                Assert.Equal(step, flow.Step);
                // While its flag is unset, GoNext returns false and the step does not change.
                Assert.False(flow.GoNext());
                Assert.Equal(step, flow.Step);
                check();
                Assert.True(flow.GoNext());
            }
            Assert.Equal(FlowStep.Connected, flow.Step);
            // Connected is terminal: it can neither advance nor go back.
            Assert.False(flow.CanAdvance);
            Assert.False(flow.GoNext());
            Assert.False(flow.CanGoBack);
            Assert.Equal(ConnectionKind.Usb, flow.Kind);
        }

        [Fact]
        public void BackResetAndViewMoves()
        {
            var flow = new ConnectionFlow();
            Assert.False(flow.CanGoBack);
            // At Method, GoBack does nothing.
            flow.GoBack();
            Assert.Equal(FlowStep.Method, flow.Step);

            // Only the current step's flag counts.
            flow.GoNext();
            // Every flag except ToolsReady is set at Prepare, and still it cannot advance.
            flow.DeviceReady = flow.PermissionReady = flow.DisplayReady = flow.HasSession = true;
            Assert.False(flow.CanAdvance);
            Assert.True(flow.CanGoBack);
            flow.GoBack();
            Assert.Equal(FlowStep.Method, flow.Step);

            flow.SelectKind(ConnectionKind.Wifi);
            // View jumps straight to Pair without any readiness flag.
            flow.View(FlowStep.Pair);
            Assert.Equal(FlowStep.Pair, flow.Step);
            // Reset clears every flag and returns to Method but keeps the chosen kind.
            flow.Reset();
            Assert.Equal(FlowStep.Method, flow.Step);
            Assert.Equal(ConnectionKind.Wifi, flow.Kind);
            Assert.False(flow.ToolsReady || flow.DeviceReady || flow.PermissionReady || flow.DisplayReady || flow.HasSession);
        }
    }
}
