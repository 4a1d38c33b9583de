/*
 * Tests the image editor's crop with undo and redo, and the pixelate annotation, on bitmaps built
 * in code. EditorForm is driven through its methods without being shown, and PixelateAnn draws
 * straight into a Graphics, so neither test needs a screen.
 */
extern alias app;
using System.Drawing;
using System.Drawing.Imaging;
using app::Mivozo.App;
using Xunit;

namespace Mivozo.Tests;

public class EditorTests
{
    [Fact]
    public void Crop_MovesAnnotationsWithTheImage_UndoRedoBringBothBack()
    {
        using var f = new EditorForm(new Bitmap(400, 300), "test");
        f.AddAnnotation(new StepAnn(new Point(150, 120), f.NextStep(), Color.Red));
        // The crop is clipped to the image: 300..400 x 100..300.
        f.ApplyCrop(new Rectangle(300, 100, 500, 500));
        Assert.Equal(new Size(100, 200), f.BaseImage.Size);
        // Annotations shift by the crop origin: (150, 120) − (300, 100) = (−150, 20), kept even
        // though that falls outside the new image.
        Assert.Equal(new Point(-150, 20), ((StepAnn)f.Annotations[0]).Center);
        using (var r = f.Render()) Assert.Equal(new Size(100, 200), r.Size);

        f.Undo();
        Assert.Equal(new Size(400, 300), f.BaseImage.Size);
        Assert.Equal(new Point(150, 120), ((StepAnn)f.Annotations[0]).Center);
        f.Redo();
        Assert.Equal(new Point(-150, 20), ((StepAnn)f.Annotations[0]).Center);

        // Undoing the crop and the marker frees its number again.
        f.Undo(); f.Undo();
        // Two undos remove both the crop and the marker.
        Assert.Empty(f.Annotations);
        Assert.Equal(1, f.NextStep());
    }

    [Fact]
    public void Pixelate_FillsEachCellWithItsAverage_AndLeavesTheBaseImageAsItWas()
    {
        // Columns 0-3 black, 4-5 white, 6-7 black, 8-11 red; the area starts at x 4.
        using var img = new Bitmap(12, 4, PixelFormat.Format32bppArgb);
        for (int x = 0; x < 12; x++)
            for (int y = 0; y < 4; y++)
                img.SetPixel(x, y, x >= 8 ? Color.Red : x is 4 or 5 ? Color.White : Color.Black);
        using var output = new Bitmap(12, 4, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(output))
            new PixelateAnn(new Rectangle(4, 0, 8, 4), 4).Draw(g, img);

        // The first cell (x 4..7) has two white and two black columns: 2 × 255 / 4 = 127.5, which
        // comes out as 127.
        Assert.Equal(Color.FromArgb(255, 127, 127, 127).ToArgb(), output.GetPixel(4, 0).ToArgb());
        Assert.Equal(Color.FromArgb(255, 127, 127, 127).ToArgb(), output.GetPixel(7, 3).ToArgb());
        // The second cell (x 8..11) is all red and stays red.
        Assert.Equal(Color.Red.ToArgb(), output.GetPixel(11, 3).ToArgb());
        // Left of the area, the new bitmap stays untouched and fully transparent.
        Assert.Equal(0, output.GetPixel(3, 0).A);
        // The source bitmap keeps its own columns, so the averaging works on a copy.
        for (int x = 0; x < 12; x++)
            Assert.Equal(x >= 8 ? Color.Red.ToArgb() : x is 4 or 5 ? Color.White.ToArgb() : Color.Black.ToArgb(), img.GetPixel(x, 0).ToArgb());
    }
}
