/*
 * Headings for display outcomes, shared by the wizard's status line and anything else that reports
 * a display preparation in a word or two.
 */
namespace TabletBridge
{
    internal static class TrayMode
    {
        /// <summary>
        /// A failure that carries an Error came from Windows refusing the extended layout; one
        /// without it means the picked display did not come back afterwards.
        /// </summary>
        internal static string DisplayFailureTitle(DisplayResult result)
        {
            return result.Error != null ? "Windows 확장 모드로 전환하지 못했어요" : "선택한 화면을 다시 찾지 못했어요";
        }
    }
}
