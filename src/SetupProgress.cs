/*
 * One progress report of a setup or preparation step: the message to show and the percentage, where
 * -1 asks for a marquee bar because the step cannot measure its own progress.
 */
namespace TabletBridge
{
    internal sealed class SetupProgress
    {
        public string Message = "";
        /// <summary>
        /// 0–100, or -1 when the step has no measurable progress.
        /// </summary>
        public int Percent;
    }
}
