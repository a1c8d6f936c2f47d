/*
 * Computes UI scale and placement for the storage window, and tracks focus for the search field.
 * The preferred scale is limited to four percentages. CanvasFit shrinks below that preference when
 * a layout box would not fit inside a margin of the canvas, then shifts the box to stay inside.
 * SidebarLayout uses the same fit to place a native panel beside a sidebar. SearchFocusState and
 * ContainerSearchField together keep the search box from taking keys unless the caller allows it.
 */
using System;
using BepInEx.Configuration;

namespace LinkedStorage
{
    public static class ScalePolicy
    {
        /// <summary>
        /// Any value other than 80, 100, 125 or 150 falls back to 100; e.g. 90 gives 100.
        /// </summary>
        public static int Normalize(int percent)
        {
            return percent == 80 || percent == 100 || percent == 125 || percent == 150
                ? percent
                : 100;
        }
    }

    public struct LayoutBox
    {
        public LayoutBox(float left, float bottom, float right, float top)
        { Left = left; Bottom = bottom; Right = right; Top = top; }
        public float Left, Bottom, Right, Top;
        /// <summary>
        /// Negative when the box is inverted, which Calculate rejects.
        /// </summary>
        public float Width { get { return Right - Left; } }
        public float Height { get { return Top - Bottom; } }
        public LayoutBox Move(float x, float y) { return new LayoutBox(Left + x, Bottom + y, Right + x, Top + y); }
        /// <summary>
        /// Smallest box that contains both boxes.
        /// </summary>
        public LayoutBox Union(LayoutBox other)
        { return new LayoutBox(Math.Min(Left, other.Left), Math.Min(Bottom, other.Bottom), Math.Max(Right, other.Right), Math.Max(Top, other.Top)); }
    }

    public struct CanvasFit
    {
        public float Scale; public float X; public float Y;
        /// <summary>
        /// Rejects zero, negatives, infinities and NaN.
        /// </summary>
        public static bool Positive(float value) { return value > 0 && !float.IsInfinity(value) && !float.IsNaN(value); }
        public static CanvasFit Calculate(float width, float height, LayoutBox bounds, int preferredPercent)
        {
            if (!Positive(width) || !Positive(height) || !Positive(bounds.Width) || !Positive(bounds.Height)
                || float.IsInfinity(bounds.Left) || float.IsInfinity(bounds.Bottom) || float.IsNaN(bounds.Left) || float.IsNaN(bounds.Bottom))
                throw new System.ArgumentOutOfRangeException("Layout bounds must be finite and positive.");
            // The preference caps the scale, which only shrinks to fit 92% of the width and 90% of
            // the height, with 16 units added to the box height. E.g. canvas 600 by 800, bounds
            // 500 by 400, preference 150: min(1.5, 1.104, 1.73) gives 1.104.
            float scale = Math.Min(ScalePolicy.Normalize(preferredPercent) / 100f, Math.Min(width * .92f / bounds.Width, height * .9f / (bounds.Height + 16f)));
            return new CanvasFit { Scale = scale,
                X = Math.Max(-width * .46f - bounds.Left * scale, Math.Min(0, width * .46f - bounds.Right * scale)),
                Y = Math.Max(-height * .45f - bounds.Bottom * scale, Math.Min(0, height * .45f - bounds.Top * scale)) };
        }
    }

    public struct SidebarLayout
    {
        public float Scale, NativeX, SidebarX;
        public static SidebarLayout Fit(float viewportWidth, float viewportHeight, float nativeWidth, float nativeHeight, float sidebarWidth, float sidebarHeight)
        {
            if (!CanvasFit.Positive(viewportWidth) || !CanvasFit.Positive(viewportHeight) || !CanvasFit.Positive(nativeWidth) || !CanvasFit.Positive(nativeHeight) || !CanvasFit.Positive(sidebarWidth) || !CanvasFit.Positive(sidebarHeight))
                throw new ArgumentOutOfRangeException("Layout dimensions must be positive.");
            // 8 units separate the two panels, and the combined box is centred on the origin.
            float width = nativeWidth + sidebarWidth + 8, height = Math.Max(nativeHeight, sidebarHeight);
            float scale = CanvasFit.Calculate(viewportWidth, viewportHeight, new LayoutBox(-width * .5f, -height * .5f, width * .5f, height * .5f), 100).Scale;
            // Each panel shifts by half the other's width plus the gap. Native 600 and sidebar 200
            // give NativeX 104 times scale and SidebarX -304 times scale, which leaves 8 units
            // between them.
            return new SidebarLayout { Scale = scale, NativeX = (sidebarWidth + 8) * .5f * scale, SidebarX = -(nativeWidth + 8) * .5f * scale };
        }
    }

    public sealed class SearchFocusState
    {
        /// <summary>
        /// Starts at -1, matching no frame number from zero up until the first Begin or End.
        /// </summary>
        int transitionFrame = -1;
        public bool Selected { get; private set; }
        public void Begin(int frame) { Selected = true; transitionFrame = frame; }
        public void End(int frame) { Selected = false; transitionFrame = frame; }
        public bool CanEdit(bool available, bool nativeFocused) { return available && Selected && nativeFocused; }
        /// <summary>
        /// Also true on the frame of the last focus change, so a key pressed on that same frame
        /// stays suppressed.
        /// </summary>
        public bool SuppressKeys(bool nativeFocused, bool pickerOpen, int frame) { return Selected || nativeFocused || pickerOpen || transitionFrame == frame; }
    }
    public sealed class ContainerSearchField : TMPro.TMP_InputField
    {
        internal Func<bool> FocusAllowed;
        /// <summary>
        /// With no FocusAllowed, or when it returns false, the field is deactivated every frame, so
        /// it cannot stay in edit mode.
        /// </summary>
        protected override void LateUpdate()
        {
            if (FocusAllowed == null || !FocusAllowed()) { DeactivateInputField(); return; }
            base.LateUpdate();
        }
        /// <summary>
        /// Keyboard handling is skipped unless focus is allowed.
        /// </summary>
        public override void OnUpdateSelected(UnityEngine.EventSystems.BaseEventData eventData)
        { if (FocusAllowed != null && FocusAllowed()) base.OnUpdateSelected(eventData); }
    }
    public static class ScaleConfiguration
    {
        public static ConfigEntry<int> Bind(ConfigFile config)
        {
            // The acceptable list limits the saved value to the same four percentages that
            // Normalize accepts.
            return config.Bind("Interface", "ScalePercent", 100,
                new ConfigDescription("Preferred UI size: 80, 100, 125 or 150 percent. Change here in your F1 mod settings menu, or edit this config with the game closed. F1 changes apply while storage is open. Fits smaller canvases without changing the saved preference. Default/Reset: 100. No scale controls are added to the storage sidebar.", new AcceptableValueList<int>(100, 80, 125, 150)));
        }
    }
}
