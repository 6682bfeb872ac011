/*
 * One display entry for a picker; ToString builds a Korean label from its kind, device name, size
 * and mirroring flag.
 */
using System.Drawing;
namespace TabletBridge
{
    internal sealed class DisplayChoice
    {
        public bool Primary, Virtual, Mirrored;
        public Rectangle Bounds;
        public string Device = "", StableId = "", Name = "";
        public override string ToString() { return (Virtual ? "태블릿용 가상 화면" : Primary ? "PC 주 화면" : "PC 보조 모니터") + " · " + Device + " · " + Bounds.Width + " × " + Bounds.Height + (Mirrored ? " · 복제 중" : ""); }
    }
}
