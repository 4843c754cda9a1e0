using UnityEngine;
namespace FPVRacer.AssetEditor
{
    /// <summary>
    /// Reine Layout-/Geometriemathematik des 2×2-Viewport-Layouts:
    /// welcher Bereich hat den Mauszeiger?
    /// </summary>
    public static class WorkbenchViewportLayout
    {
        /// <summary>Normalisierter (0..1-)Bereich je Viewport:
        /// Front oben links, Side oben rechts, Perspective unten links,
        /// Top unten rechts; sonst der ganze Bereich.</summary>
        public static Rect NormalizedRect(WorkbenchViewportKind kind)
        {
            // Each quarter is 0.5 by 0.5. A y of 0.5 is the upper half when y grows upward, as in
            // Unity camera viewports.
            switch (kind)
            {
                case WorkbenchViewportKind.Perspective: return new Rect(0f, 0f, 0.5f, 0.5f);
                case WorkbenchViewportKind.Top: return new Rect(0.5f, 0f, 0.5f, 0.5f);
                case WorkbenchViewportKind.Front: return new Rect(0f, 0.5f, 0.5f, 0.5f);
                case WorkbenchViewportKind.Side: return new Rect(0.5f, 0.5f, 0.5f, 0.5f);
                default: return new Rect(0f, 0f, 1f, 1f);
            }
        }

        /// <summary>Pixel-Rect des Bereichs innerhalb von area.</summary>
        public static Rect PixelRect(WorkbenchViewportKind kind, Rect area)
        {
            Rect n = NormalizedRect(kind);
            return new Rect(
                area.x + n.x * area.width,
                area.y + n.y * area.height,
                n.width * area.width,
                n.height * area.height);
        }

        /// <summary>Welcher Bereich enthält den (in denselben Raum gehörenden)
        /// Mauspunkt? Sicher-Default Perspective, falls außerhalb.</summary>
        public static WorkbenchViewportKind Resolve(Vector2 screenPoint, Rect area)
        {
            // Rect.Contains excludes the right and top edges, so the quarters never overlap. A
            // point on the outer max edge matches none of them.
            foreach (WorkbenchViewportKind kind in Kinds)
                if (PixelRect(kind, area).Contains(screenPoint)) return kind;
            // Points outside every quarter, including those on the outer max edge, fall back to
            // Perspective.
            return WorkbenchViewportKind.Perspective;
        }

        /// <summary>Abbildung Pixel-Rect → normalisierter Rect (0..1).</summary>
        public static Rect ToNormalizedScreenRect(Rect pixelRect, float screenWidth, float screenHeight)
        {
            // A width or height of zero gives infinite or NaN values. For example, x=960 on a 1920
            // wide screen gives 0.5.
            return new Rect(
                pixelRect.x / screenWidth,
                pixelRect.y / screenHeight,
                pixelRect.width / screenWidth,
                pixelRect.height / screenHeight);
        }

        public static readonly WorkbenchViewportKind[] Kinds =
        {
            WorkbenchViewportKind.Perspective,
            WorkbenchViewportKind.Top,
            WorkbenchViewportKind.Front,
            WorkbenchViewportKind.Side
        };
    }

    public enum WorkbenchViewportKind { Perspective, Top, Front, Side }
}
