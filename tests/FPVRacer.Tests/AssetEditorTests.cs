/*
 * Checks two parts of the asset editor: the custom material folder, whose listing and texture
 * cache are static state kept under Application.persistentDataPath, and the four-quarter viewport
 * layout, which maps a point to a quarter and a quarter to pixel and normalized rects.
 */
using System;
using System.IO;
using FPVRacer.AssetEditor;
using UnityEngine;
using Xunit;

namespace FPVRacer.Tests
{
    public class AssetEditorTests
    {
        // A 3 x 2 red PNG.
        static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEUlEQVR4nGP4z8DwH4YZkDkAm34L9XKwuTwAAAAASUVORK5CYII=");

        [Fact]
        public void CustomMaterials_ListsLoadsAndOpensTheFolder()
        {
            // The folder hangs off a static path, so the old value is kept here and restored in
            // the finally block.
            string persistent = Application.persistentDataPath;
            Application.persistentDataPath = Sim.TempDir();
            try
            {
                // Before OpenFolder runs the temporary folder does not exist yet, and Refresh must
                // then give an empty list rather than fail.
                WorkbenchCustomMaterials.Refresh();
                Assert.Empty(WorkbenchCustomMaterials.Files);
                // OpenFolder creates the folder, which the next assert checks.
                WorkbenchCustomMaterials.OpenFolder();
                string dir = WorkbenchCustomMaterials.Dir;
                Assert.True(Directory.Exists(dir));

                File.WriteAllBytes(Path.Combine(dir, "b.PNG"), Png);
                File.WriteAllBytes(Path.Combine(dir, "C.png"), Png);
                File.WriteAllText(Path.Combine(dir, "a.jpg"), "no image");
                File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
                WorkbenchCustomMaterials.Refresh();
                // Only .png and .jpg names are listed, matched without regard to case and sorted
                // case-insensitively (a, b, C); notes.txt is left out, and a.jpg is listed
                // although its bytes are no image.
                Assert.Equal(new[] { "a.jpg", "b.PNG", "C.png" }, WorkbenchCustomMaterials.Files);

                // The 3 x 2 size comes from LoadImage, which resizes the texture to the decoded
                // image.
                Texture2D tex = WorkbenchCustomMaterials.TryGetTexture(WorkbenchCustomMaterials.IdFor("b.PNG"));
                Assert.Equal(3, tex.width);
                Assert.Equal(2, tex.height);
                Assert.Equal(TextureWrapMode.Repeat, tex.wrapMode);
                // The id from IdFor and the literal "custom:b.PNG" resolve to the same cached
                // texture.
                Assert.Same(tex, WorkbenchCustomMaterials.TryGetTexture("custom:b.PNG"));
                // A destroyed texture in the cache is loaded again.
                UnityEngine.Object.Destroy(tex);
                Assert.NotSame(tex, WorkbenchCustomMaterials.TryGetTexture("custom:b.PNG"));

                // a.jpg fails to decode, a missing file has nothing to read, and an id without the
                // custom: prefix is no custom material; each gives null.
                Assert.Null(WorkbenchCustomMaterials.TryGetTexture("custom:a.jpg"));
                Assert.Null(WorkbenchCustomMaterials.TryGetTexture("custom:missing.png"));
                Assert.Null(WorkbenchCustomMaterials.TryGetTexture("wood"));
            }
            finally
            {
                Application.persistentDataPath = persistent;
                // Refreshing after the restore drops the temporary files from the static list so
                // later tests do not see them.
                WorkbenchCustomMaterials.Refresh();
            }
        }

        [Fact]
        public void ViewportLayout_ResolvesEachQuarter()
        {
            // The area spans x 100 to 900 and y 50 to 650, so the quarters meet at x = 500 and y =
            // 350.
            var area = new Rect(100f, 50f, 800f, 600f);
            // y grows upward: Front and Side are the upper row, Perspective and Top the lower.
            Assert.Equal(WorkbenchViewportKind.Front, WorkbenchViewportLayout.Resolve(new Vector2(300f, 500f), area));
            Assert.Equal(WorkbenchViewportKind.Side, WorkbenchViewportLayout.Resolve(new Vector2(700f, 500f), area));
            Assert.Equal(WorkbenchViewportKind.Perspective, WorkbenchViewportLayout.Resolve(new Vector2(300f, 100f), area));
            Assert.Equal(WorkbenchViewportKind.Top, WorkbenchViewportLayout.Resolve(new Vector2(700f, 100f), area));
            // The inner edges belong to the right and upper quarters; the outer right edge and
            // points outside fall back to Perspective.
            Assert.Equal(WorkbenchViewportKind.Side, WorkbenchViewportLayout.Resolve(new Vector2(500f, 350f), area));
            // x = 900 is the area's right edge, so (900, 100) counts as outside.
            Assert.Equal(WorkbenchViewportKind.Perspective, WorkbenchViewportLayout.Resolve(new Vector2(900f, 100f), area));
            Assert.Equal(WorkbenchViewportKind.Perspective, WorkbenchViewportLayout.Resolve(new Vector2(0f, 0f), area));

            Rect top = WorkbenchViewportLayout.PixelRect(WorkbenchViewportKind.Top, area);
            // Top is the lower right quarter: x from 500, y from 50, half of 800 by half of 600.
            Assert.Equal(new Rect(500f, 50f, 400f, 300f), top);
            // Each value is divided by the 1000 x 1000 screen: 500/1000, 50/1000, 400/1000,
            // 300/1000.
            Assert.Equal(new Rect(0.5f, 0.05f, 0.4f, 0.3f), WorkbenchViewportLayout.ToNormalizedScreenRect(top, 1000f, 1000f));
        }
    }
}
