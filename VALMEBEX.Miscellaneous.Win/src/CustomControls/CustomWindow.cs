/*
 * Declares enums for animation type and animation usage, and a RECT struct that holds four int
 * edges in the order Left, Top, Right, Bottom.
 */
namespace VALMEBEX.Miscellaneous.Win.CustomControls
{
    public enum AnimationType
    {
        None,
        OpacityOnly,
        OpacityResize
    }

    public enum AnimationUsage
    {
        ShowWindow,
        HideWindow
    }

    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
