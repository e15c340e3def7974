/*
 * Computes outer screen rectangles for one to five windows whose client areas keep a 4:3 ratio,
 * arranged either as a grid or as one large left window with up to four smaller ones on the right.
 * CreatePlan is the entry point: it checks the count and hands the one-plus-four layout to its own
 * builder. For grid layouts it asks CalculateGrid for the column and row counts, fits one window
 * size into a cell, positions the whole block by alignment code, and re-centers or re-aligns a
 * short last row. Frame width and height are added outside each client area, so the rectangles are
 * outer window bounds. RunSelfTests sweeps sample work areas, every layout, every supported count
 * and several alignment codes, and logs the first broken property.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MengHuanMultiWindow
{
    /// <summary>
    /// Result of a layout: one rectangle per window in placement order, plus the grid shape,
    /// spacing and common window size used. For the one-plus-four layout, Columns and Rows are
    /// fixed at 2 and WindowWidth/WindowHeight hold the main window's size, not the side windows'
    /// size.
    /// </summary>
    internal sealed class LayoutPlan
    {
        public readonly List<Rectangle> Rectangles = new List<Rectangle>();
        public int Columns;
        public int Rows;
        public int HorizontalSpacing;
        public int VerticalSpacing;
        public int WindowWidth;
        public int WindowHeight;
    }

    internal static class LayoutEngine
    {
        /// <summary>
        /// Gap between windows and at the aligned area edges; at zero, windows touch each other and
        /// the edge. The self-test requires both spacings in every plan to be zero.
        /// </summary>
        private const int CompactSpacing = 0;

        /// <summary>
        /// Alignment codes: 1 top-left, 2 top-right, 3 bottom-left, 4 bottom-right; any other value
        /// centers on both axes. frameWidth and frameHeight are the non-client size added around
        /// each 4:3 client area.
        /// </summary>
        internal static LayoutPlan CreatePlan(Rectangle area, int count, MainForm.LayoutType layout, int alignment, int frameWidth, int frameHeight)
        {
            // Zero, negative or more than five windows throw before any layout work.
            if (count < 1 || count > 5)
                throw new ArgumentOutOfRangeException("count");

            if (layout == MainForm.LayoutType.OnePlusFour)
                return CreateOnePlusFourPlan(area, count, frameWidth, frameHeight);

            int horizontalSpacing = CompactSpacing;
            int verticalSpacing = CompactSpacing;
            int columns;
            int rows;
            CalculateGrid(count, layout, area, horizontalSpacing, verticalSpacing, frameWidth, frameHeight, out columns, out rows);

            // Outer margins count twice, plus one gap between each pair of columns or rows; with
            // zero spacing this is simply the area size.
            int availableWidth = area.Width - horizontalSpacing * 2 - horizontalSpacing * (columns - 1);
            int availableHeight = area.Height - verticalSpacing * 2 - verticalSpacing * (rows - 1);
            int cellWidth = Math.Max(1, availableWidth / columns);
            int cellHeight = Math.Max(1, availableHeight / rows);

            int maximumClientWidth = Math.Max(1, cellWidth - frameWidth);
            int maximumClientHeight = Math.Max(1, cellHeight - frameHeight);
            // Largest 4:3 client that fits the cell minus the frame. Example: a 1920×1032 area,
            // TwoPerRow, 4 windows, frame 16×39 gives 960×516 cells and limits of 944×477.
            // 477*4/3=636 is the smaller value, so the height is 636*3/4=477 and the window is
            // 652×516.
            int clientWidth = Math.Min(maximumClientWidth, maximumClientHeight * 4 / 3);
            int clientHeight = clientWidth * 3 / 4;
            // Clamping the height and recomputing the width keeps the client inside the cell if
            // integer rounding ever pushes the height past its limit.
            if (clientHeight > maximumClientHeight)
            {
                clientHeight = maximumClientHeight;
                clientWidth = clientHeight * 4 / 3;
            }

            int windowWidth = Math.Max(1, clientWidth + frameWidth);
            int windowHeight = Math.Max(1, clientHeight + frameHeight);
            // Size of the whole block including gaps, which alignment moves as a unit. In the
            // example above it is 1304×1032, so centering gives x = (1920-1304)/2 = 308 and y = 0.
            int totalWidth = columns * windowWidth + (columns - 1) * horizontalSpacing;
            int totalHeight = rows * windowHeight + (rows - 1) * verticalSpacing;

            // Codes 1 and 3 pin the left edge and 2 and 4 the right; 1 and 2 pin the top and 3 and
            // 4 the bottom. Neither flag on an axis means centering on that axis.
            bool left = alignment == 1 || alignment == 3;
            bool right = alignment == 2 || alignment == 4;
            bool top = alignment == 1 || alignment == 2;
            bool bottom = alignment == 3 || alignment == 4;
            int x = left ? area.Left + horizontalSpacing : right ? area.Right - horizontalSpacing - totalWidth : area.Left + (area.Width - totalWidth) / 2;
            int y = top ? area.Top + verticalSpacing : bottom ? area.Bottom - verticalSpacing - totalHeight : area.Top + (area.Height - totalHeight) / 2;

            LayoutPlan plan = new LayoutPlan
            {
                Columns = columns,
                Rows = rows,
                HorizontalSpacing = horizontalSpacing,
                VerticalSpacing = verticalSpacing,
                WindowWidth = windowWidth,
                WindowHeight = windowHeight
            };

            for (int index = 0; index < count; index++)
            {
                int row = index / columns;
                int column = index % columns;
                // Windows fill rows left to right, and only the last row can hold fewer than
                // columns. That row's own width is used so it hugs the block's left or right edge,
                // or is centered. For example, with ThreePerRow and 5 windows, a centered second
                // row of 2 starts half a window width in.
                int itemCount = Math.Min(columns, count - row * columns);
                int rowWidth = itemCount * windowWidth + Math.Max(0, itemCount - 1) * horizontalSpacing;
                int startX = left ? x : right ? x + totalWidth - rowWidth : x + (totalWidth - rowWidth) / 2;
                plan.Rectangles.Add(new Rectangle(startX + column * (windowWidth + horizontalSpacing), y + row * (windowHeight + verticalSpacing), windowWidth, windowHeight));
            }
            return plan;
        }

        /// <summary>
        /// The left half holds the main window, sized as the largest 4:3 fit in halfWidth by the
        /// full height and centered there. The remaining count-1 windows share the right half,
        /// which receives the extra pixel of an odd width because sideWidth is Width minus
        /// halfWidth.
        /// </summary>
        private static LayoutPlan CreateOnePlusFourPlan(Rectangle area, int count, int frameWidth, int frameHeight)
        {
            int halfWidth = area.Width / 2;
            int sideWidth = area.Width - halfWidth;
            int sideLeft = area.Left + halfWidth;
            int mainWidth;
            int mainHeight;
            CalculateLargestWindow(halfWidth, area.Height, frameWidth, frameHeight, out mainWidth, out mainHeight);

            LayoutPlan plan = new LayoutPlan
            {
                Columns = 2,
                Rows = 2,
                HorizontalSpacing = 0,
                VerticalSpacing = 0,
                WindowWidth = mainWidth,
                WindowHeight = mainHeight
            };
            // Example at 1920×1032 with a 16×39 frame: the main client is 944×708 and the window
            // 960×747, placed at x 0 and y (1032-747)/2 = 142.
            plan.Rectangles.Add(new Rectangle(area.Left + (halfWidth - mainWidth) / 2, area.Top + (area.Height - mainHeight) / 2, mainWidth, mainHeight));

            int sideCount = count - 1;
            // With a single window the plan holds only the main rectangle and the right half stays
            // empty.
            if (sideCount <= 0)
                return plan;

            // One side window uses the full right half; two to four use two columns, giving one or
            // two rows. Example with 4 side windows in a 960×1032 half: cells are 480×516, windows
            // 480×387, and the 960×774 block starts at x 960, y 129.
            int columns = sideCount == 1 ? 1 : 2;
            int rows = (sideCount + columns - 1) / columns;
            int cellWidth = sideWidth / columns;
            int cellHeight = area.Height / rows;
            int sideWindowWidth;
            int sideWindowHeight;
            CalculateLargestWindow(cellWidth, cellHeight, frameWidth, frameHeight, out sideWindowWidth, out sideWindowHeight);
            int totalWidth = columns * sideWindowWidth;
            int totalHeight = rows * sideWindowHeight;
            int startX = sideLeft + (sideWidth - totalWidth) / 2;
            int startY = area.Top + (area.Height - totalHeight) / 2;

            // With three side windows the second row holds one window, which rowStartX centers
            // under the first row.
            for (int index = 0; index < sideCount; index++)
            {
                int row = index / columns;
                int column = index % columns;
                int itemCount = Math.Min(columns, sideCount - row * columns);
                int rowWidth = itemCount * sideWindowWidth;
                int rowStartX = startX + (totalWidth - rowWidth) / 2;
                plan.Rectangles.Add(new Rectangle(rowStartX + column * sideWindowWidth, startY + row * sideWindowHeight, sideWindowWidth, sideWindowHeight));
            }
            return plan;
        }

        /// <summary>
        /// Shared fitting rule for the one-plus-four builder: the largest 4:3 client inside the
        /// cell less the frame, returned as an outer size. Each result is at least 1 even when the
        /// cell is smaller than the frame.
        /// </summary>
        private static void CalculateLargestWindow(int cellWidth, int cellHeight, int frameWidth, int frameHeight, out int windowWidth, out int windowHeight)
        {
            int maximumClientWidth = Math.Max(1, cellWidth - frameWidth);
            int maximumClientHeight = Math.Max(1, cellHeight - frameHeight);
            int clientWidth = Math.Min(maximumClientWidth, maximumClientHeight * 4 / 3);
            int clientHeight = clientWidth * 3 / 4;
            if (clientHeight > maximumClientHeight)
            {
                clientHeight = maximumClientHeight;
                clientWidth = clientHeight * 4 / 3;
            }
            windowWidth = Math.Max(1, clientWidth + frameWidth);
            windowHeight = Math.Max(1, clientHeight + frameHeight);
        }

        private static void CalculateGrid(int count, MainForm.LayoutType layout, Rectangle area, int horizontalSpacing, int verticalSpacing, int frameWidth, int frameHeight, out int columns, out int rows)
        {
            // Fixed layouts set the column count directly, capped by count so columns never exceed
            // the number of windows.
            if (layout == MainForm.LayoutType.TwoPerRow)
                columns = Math.Min(2, count);
            else if (layout == MainForm.LayoutType.ThreePerRow)
                columns = Math.Min(3, count);
            else if (layout == MainForm.LayoutType.Horizontal)
                columns = count;
            else if (layout == MainForm.LayoutType.Vertical)
                columns = 1;
            else
            {
                // Any other layout value picks the column count that gives each window the largest
                // 4:3 client area. Only a strictly larger area replaces the best, so ties keep
                // fewer columns. Example at 1920×1032 with 4 windows and a 16×39 frame: 1 column
                // gives 292×219, 2 give 636×477, 3 give 624×468 and 4 give 464×348, so 2 columns
                // win.
                columns = 1;
                long bestArea = -1;
                for (int candidate = 1; candidate <= count; candidate++)
                {
                    int candidateRows = (count + candidate - 1) / candidate;
                    // Margins use candidate+1 gaps, the same total CreatePlan subtracts for that
                    // column count.
                    int candidateWidth = area.Width - horizontalSpacing * (candidate + 1);
                    int candidateHeight = area.Height - verticalSpacing * (candidateRows + 1);
                    int cellWidth = Math.Max(1, candidateWidth / candidate);
                    int cellHeight = Math.Max(1, candidateHeight / candidateRows);
                    int clientWidth = Math.Max(1, cellWidth - frameWidth);
                    int clientHeight = Math.Max(1, cellHeight - frameHeight);
                    int usedWidth = Math.Min(clientWidth, clientHeight * 4 / 3);
                    int usedHeight = usedWidth * 3 / 4;
                    long total = (long)usedWidth * usedHeight;
                    if (total > bestArea)
                    {
                        bestArea = total;
                        columns = candidate;
                    }
                }
            }
            // Ceiling division: 5 windows in 3 columns need 2 rows.
            rows = (count + columns - 1) / columns;
        }

        /// <summary>
        /// Runs seven work areas, including one at negative X as for a monitor left of the primary,
        /// every LayoutType value, counts 1 to 5 and alignment codes 0 to 4, all with a 16×39
        /// frame. Returns false at the first failing case after logging it; otherwise it prints the
        /// case count and returns true.
        /// </summary>
        internal static bool RunSelfTests()
        {
            Rectangle[] areas = new Rectangle[]
            {
                new Rectangle(0, 0, 1280, 680),
                new Rectangle(0, 0, 1366, 728),
                new Rectangle(0, 0, 1600, 860),
                new Rectangle(0, 0, 1920, 1032),
                new Rectangle(0, 0, 2560, 1392),
                new Rectangle(0, 0, 3840, 2112),
                new Rectangle(-1920, 0, 1920, 1040)
            };
            int checkedCases = 0;
            for (int areaIndex = 0; areaIndex < areas.Length; areaIndex++)
            {
                foreach (MainForm.LayoutType layout in Enum.GetValues(typeof(MainForm.LayoutType)))
                {
                    for (int count = 1; count <= 5; count++)
                    {
                        for (int alignment = 0; alignment <= 4; alignment++)
                        {
                            LayoutPlan plan = CreatePlan(areas[areaIndex], count, layout, alignment, 16, 39);
                            bool onePlusFour = layout == MainForm.LayoutType.OnePlusFour;
                            if (plan.Rectangles.Count != count)
                                return Fail("窗口数量错误", areas[areaIndex], count, layout, alignment);
                            for (int index = 0; index < plan.Rectangles.Count; index++)
                            {
                                Rectangle rectangle = plan.Rectangles[index];
                                if (!areas[areaIndex].Contains(rectangle))
                                    return Fail("窗口超出工作区", areas[areaIndex], count, layout, alignment);
                                if (!onePlusFour && (rectangle.Width != plan.WindowWidth || rectangle.Height != plan.WindowHeight))
                                    return Fail("窗口尺寸不统一", areas[areaIndex], count, layout, alignment);
                                int clientWidth = rectangle.Width - 16;
                                int clientHeight = rectangle.Height - 39;
                                // The 4:3 client check allows |3w-4h| up to 3 to absorb the floor
                                // rounding in height = width*3/4.
                                if (Math.Abs(clientWidth * 3 - clientHeight * 4) > 3)
                                    return Fail("客户区不是4:3", areas[areaIndex], count, layout, alignment);
                                for (int other = index + 1; other < plan.Rectangles.Count; other++)
                                {
                                    if (rectangle.IntersectsWith(plan.Rectangles[other]))
                                        return Fail("窗口发生重叠", areas[areaIndex], count, layout, alignment);
                                }
                            }
                            if (plan.HorizontalSpacing != 0 || plan.VerticalSpacing != 0)
                                return Fail("仍然存在布局间距", areas[areaIndex], count, layout, alignment);
                            // For five windows, the main window must span exactly the left half
                            // and be vertically centered within a pixel. Side rectangles 1 to 4
                            // must start at the midpoint, with 1 and 2 side by side, 3 directly
                            // below 1, 4 directly below 2, and all four the same size.
                            if (onePlusFour && count == 5)
                            {
                                Rectangle main = plan.Rectangles[0];
                                int middle = areas[areaIndex].Left + areas[areaIndex].Width / 2;
                                if (main.Left != areas[areaIndex].Left || main.Right != middle || Math.Abs(main.Top + main.Bottom - (areas[areaIndex].Top + areas[areaIndex].Bottom)) > 1)
                                    return Fail("一拖四主窗口位置错误", areas[areaIndex], count, layout, alignment);
                                Rectangle topRight = plan.Rectangles[1];
                                Rectangle bottomLeft = plan.Rectangles[2];
                                Rectangle bottomRight = plan.Rectangles[3];
                                Rectangle fourth = plan.Rectangles[4];
                                if (topRight.Left != middle || topRight.Right != bottomLeft.Left || topRight.Bottom != bottomRight.Top || bottomLeft.Bottom != fourth.Top || topRight.Size != bottomLeft.Size || topRight.Size != bottomRight.Size || topRight.Size != fourth.Size)
                                    return Fail("一拖四右侧四格不紧贴", areas[areaIndex], count, layout, alignment);
                            }
                            // The union of all rectangles is the occupied block; its edges are
                            // compared with the area for each alignment code, and centering
                            // tolerates one pixel from odd differences.
                            Rectangle bounds = plan.Rectangles[0];
                            for (int index = 1; index < plan.Rectangles.Count; index++)
                                bounds = Rectangle.Union(bounds, plan.Rectangles[index]);
                            if (!onePlusFour && (alignment == 1 || alignment == 3) && bounds.Left != areas[areaIndex].Left + plan.HorizontalSpacing)
                                return Fail("左对齐边距错误", areas[areaIndex], count, layout, alignment);
                            if (!onePlusFour && (alignment == 2 || alignment == 4) && bounds.Right != areas[areaIndex].Right - plan.HorizontalSpacing)
                                return Fail("右对齐边距错误", areas[areaIndex], count, layout, alignment);
                            if (!onePlusFour && (alignment == 1 || alignment == 2) && bounds.Top != areas[areaIndex].Top + plan.VerticalSpacing)
                                return Fail("上对齐边距错误", areas[areaIndex], count, layout, alignment);
                            if (!onePlusFour && (alignment == 3 || alignment == 4) && bounds.Bottom != areas[areaIndex].Bottom - plan.VerticalSpacing)
                                return Fail("下对齐边距错误", areas[areaIndex], count, layout, alignment);
                            if (!onePlusFour && alignment == 0 && (Math.Abs(bounds.Left + bounds.Right - (areas[areaIndex].Left + areas[areaIndex].Right)) > 1 || Math.Abs(bounds.Top + bounds.Bottom - (areas[areaIndex].Top + areas[areaIndex].Bottom)) > 1))
                                return Fail("居中对齐错误", areas[areaIndex], count, layout, alignment);
                            checkedCases++;
                        }
                    }
                }
            }
            Console.WriteLine("SELF_TEST_OK cases=" + checkedCases);
            return true;
        }

        /// <summary>
        /// Writes the reason label and case parameters to standard error and returns false, so
        /// callers can return its result directly.
        /// </summary>
        private static bool Fail(string reason, Rectangle area, int count, MainForm.LayoutType layout, int alignment)
        {
            Console.Error.WriteLine("SELF_TEST_FAIL " + reason + " area=" + area + " count=" + count + " layout=" + layout + " alignment=" + alignment);
            return false;
        }
    }
}
