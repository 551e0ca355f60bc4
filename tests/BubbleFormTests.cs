namespace TDAi.Desktop.Tests;

/// <summary>The launcher's rules on the 1920×1040 test screen.</summary>
public sealed class BubbleFormTests
{
    [Fact]
    public void ClampPullsWindowsInsideWorkingArea()
    {
        // With a 56×56 launcher the right limit is 1920 − 56 = 1864 and the bottom limit 1040 − 56
        // = 984.
        var size = new Size(56, 56);
        Assert.Equal(new Point(0, 500), BubbleForm.Clamp(new Point(-30, 500), size));
        Assert.Equal(new Point(1864, 500), BubbleForm.Clamp(new Point(1900, 500), size));
        Assert.Equal(new Point(500, 0), BubbleForm.Clamp(new Point(500, -30), size));
        Assert.Equal(new Point(500, 984), BubbleForm.Clamp(new Point(500, 1030), size));
        // Already inside (1420 + 440 = 1860, 390 + 570 = 960), so the point is left unchanged.
        Assert.Equal(new Point(1420, 390), BubbleForm.Clamp(new Point(1420, 390), new Size(440, 570)));
        // Larger than the area: the left and top edges stay on the area's.
        Assert.Equal(new Point(0, 0), BubbleForm.Clamp(new Point(300, 300), new Size(2500, 1500)));
    }

    [Fact]
    public void HotkeyHeldByAnotherWindowIsRefusedUntilFreed()
    {
        // The hotkey is held per window across the system, so a second window cannot take a
        // combination already held.
        using var first = new BubbleForm(() => { }, () => { }, _ => { }, SystemIcons.Application);
        using (var other = new BubbleForm(() => { }, () => { }, _ => { }, SystemIcons.Application))
        {
            Assert.True(other.SetHotkey("ctrl-alt-space"));
            Assert.False(first.SetHotkey("ctrl-alt-space"));
            Assert.True(first.SetHotkey("ctrl-shift-space"));
        }
        // Disposing the holder frees the combination for the other window.
        Assert.True(first.SetHotkey("ctrl-alt-space"));
    }

    [Fact]
    public void EdgeTabDraggedToLeftHalfSnapsToLeftEdge()
    {
        Point? moved = null;
        using var bubble = new BubbleForm(() => { }, () => { }, point => moved = point, SystemIcons.Application) { Location = new Point(1836, 500) };
        bubble.Show();
        bubble.SetLauncherStyle("edge");
        // Down at (5, 5) then up at (−995, 5) is a 1000-px drag left from x 1836, ending left of
        // the screen's middle.
        DesktopContextTests.Raise(bubble, "OnMouseDown", 5, 5);
        DesktopContextTests.Raise(bubble, "OnMouseMove", -995, 5);
        DesktopContextTests.Raise(bubble, "OnMouseUp", -995, 5);
        // Snapping changes only X; Y stays 500, and the callback reports the snapped spot.
        Assert.Equal(new Point(0, 500), moved);
        Assert.Equal(new Point(0, 500), bubble.Location);
    }
}
