// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using Cairo;

namespace Vintagestory.API.Common
{
    public enum EnumMouseButton { Left, Middle, Right }
}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common;

    public class KeyEvent { public int KeyCode; public bool Handled, AltPressed, CtrlPressed, ShiftPressed; }
    public class MouseEvent { public int X, Y; public EnumMouseButton Button; public bool Handled; }

    public class MouseWheelEventArgs
    {
        public float deltaPrecise;
        public bool IsHandled;
        public void SetHandled(bool value = true) => IsHandled = value;
    }

    public enum EnumDialogArea { None, CenterTop, CenterBottom, RightMiddle }
    public enum ElementSizing { Fixed, FitToChildren }
    public enum EnumButtonStyle { Normal, None }
    /// <summary>
    /// The game's EnumTextOrientation also has Right and Justify; only Left and Center exist here.
    /// </summary>
    public enum EnumTextOrientation { Left, Center }

    public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);
    public delegate void SelectionChangedDelegate(string code, bool selected);
    public delegate void DrawIconDelegate(Context cr, int x, int y, float w, float h, double[] rgba);
}
