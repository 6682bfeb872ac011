/*
 * Outcome of preparing the display a user picked: whether it is ready, why not, and which virtual
 * display the display control should take over. DisplayControl.PrepareSelectedAsync fills it and
 * TrayMode.DisplayFailureTitle words a failure.
 */
namespace TabletBridge
{
    internal sealed class DisplayResult
    {
        public bool Ready;
        /// <summary>
        /// Null when Windows gave no reason, for example when the display simply did not come back
        /// after switching to extended mode.
        /// </summary>
        public string Error;
        /// <summary>
        /// Device path of the picked display when it is a virtual one, else null; a non-empty id
        /// tells the driver tool to extend that display.
        /// </summary>
        public string TargetDisplayId;
    }
}
