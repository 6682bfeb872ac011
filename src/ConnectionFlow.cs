/*
 * The wizard's step state machine, without any UI. It holds the current step, the chosen
 * connection kind and one readiness flag per step. MainForm's ApplyEvidence recomputes the flags
 * from what it has found, and the flow only decides whether the current step may move on: GoNext
 * advances one step at a time and only when the current step's flag is set, while View jumps to a
 * step without the guards for page navigation that MainForm has already checked.
 */
namespace TabletBridge
{
    internal sealed class ConnectionFlow
    {
        public FlowStep Step { get; private set; }
        public ConnectionKind Kind { get; private set; }
        public bool ToolsReady { get; set; }
        public bool DeviceReady { get; set; }
        public bool PermissionReady { get; set; }
        public bool DisplayReady { get; set; }
        public bool HasSession { get; set; }

        /// <summary>
        /// Each step is gated by its own flag: Prepare by ToolsReady, Attach by DeviceReady,
        /// Authorize by PermissionReady, Display by DisplayReady and Pair by HasSession. Method can
        /// always move on, and Connected is the last step.
        /// </summary>
        public bool CanAdvance
        {
            get
            {
                switch (Step)
                {
                    case FlowStep.Method: return true;
                    case FlowStep.Prepare: return ToolsReady;
                    case FlowStep.Attach: return DeviceReady;
                    case FlowStep.Authorize: return PermissionReady;
                    case FlowStep.Display: return DisplayReady;
                    case FlowStep.Pair: return HasSession;
                    default: return false;
                }
            }
        }

        /// <summary>
        /// Nothing lies before Method, and a running session is left through ending it, not by
        /// stepping back from Connected.
        /// </summary>
        public bool CanGoBack { get { return Step > FlowStep.Method && Step != FlowStep.Connected; } }

        /// <summary>
        /// Returns false and stays put when the current step is not ready.
        /// </summary>
        public bool GoNext()
        {
            if (!CanAdvance) return false;
            Step++;
            return true;
        }

        public void GoBack()
        {
            if (CanGoBack) Step--;
        }

        public void SelectKind(ConnectionKind kind) { Kind = kind; }

        /// <summary>
        /// Returns to Method and clears every readiness flag; the kind is kept, because callers
        /// select the kind they want right after.
        /// </summary>
        public void Reset()
        {
            Step = FlowStep.Method;
            ToolsReady = DeviceReady = PermissionReady = DisplayReady = HasSession = false;
        }

        /// <summary>
        /// Shows a step without the readiness guards, for jumps the caller has already checked.
        /// </summary>
        public void View(FlowStep step) { Step = step; }
    }
}
