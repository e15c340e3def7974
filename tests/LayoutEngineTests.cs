using System;
using System.Drawing;
using Xunit;

namespace MengHuanMultiWindow.Tests
{
    public class LayoutEngineTests
    {
        private static readonly Rectangle Area = new Rectangle(0, 0, 1280, 680);

        [Fact]
        public void AutoGridFitsTheCommentsCellExampleAndTiesGoToFewestColumns()
        {
            // Two and three columns both give a 401x300 client; the tie keeps two columns, so four
            // windows get 640x340 cells and 417x339 windows, centred.
            LayoutPlan plan = LayoutEngine.CreatePlan(Area, 4, MainForm.LayoutType.AutoGrid, 0, 16, 39);
            Assert.Equal(2, plan.Columns);
            Assert.Equal(2, plan.Rows);
            Assert.Equal(new[] { new Rectangle(223, 1, 417, 339), new Rectangle(640, 1, 417, 339), new Rectangle(223, 340, 417, 339), new Rectangle(640, 340, 417, 339) }, plan.Rectangles);
        }

        [Fact]
        public void AutoGridPicksTheColumnCountWithTheLargestClientArea()
        {
            // 1920x480: one column gives 161x120, two give 268x201, three give 588x441.
            LayoutPlan plan = LayoutEngine.CreatePlan(new Rectangle(0, 0, 1920, 480), 3, MainForm.LayoutType.AutoGrid, 0, 16, 39);
            Assert.Equal(3, plan.Columns);
            Assert.Equal(new Rectangle(54, 0, 604, 480), plan.Rectangles[0]);
        }

        [Theory]
        [InlineData(0, 223, 1, 431)]
        [InlineData(1, 0, 0, 0)]
        [InlineData(2, 446, 0, 863)]
        [InlineData(4, 446, 2, 863)]
        public void ShortLastRowAndGroupFollowTheAlignment(int alignment, int groupLeft, int groupTop, int lastRowLeft)
        {
            LayoutPlan plan = LayoutEngine.CreatePlan(Area, 3, MainForm.LayoutType.TwoPerRow, alignment, 16, 39);
            Assert.Equal(new Rectangle(groupLeft, groupTop, 417, 339), plan.Rectangles[0]);
            Assert.Equal(new Rectangle(groupLeft + 417, groupTop, 417, 339), plan.Rectangles[1]);
            Assert.Equal(new Rectangle(lastRowLeft, groupTop + 339, 417, 339), plan.Rectangles[2]);
        }

        [Fact]
        public void OnePlusFourWithFewerWindowsFillsTheRightHalfAndIgnoresAlignment()
        {
            // One side window takes the whole right half, sized like the large window.
            LayoutPlan two = LayoutEngine.CreatePlan(Area, 2, MainForm.LayoutType.OnePlusFour, 1, 16, 39);
            Assert.Equal(new[] { new Rectangle(0, 86, 640, 507), new Rectangle(640, 86, 640, 507) }, two.Rectangles);
            // Three side windows use 320x340 cells; the short second row is centred.
            LayoutPlan four = LayoutEngine.CreatePlan(Area, 4, MainForm.LayoutType.OnePlusFour, 4, 16, 39);
            Assert.Equal(new[] { new Rectangle(0, 86, 640, 507), new Rectangle(640, 73, 320, 267), new Rectangle(960, 73, 320, 267), new Rectangle(800, 340, 320, 267) }, four.Rectangles);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(6)]
        public void CountOutsideOneToFiveIsRefused(int count)
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => LayoutEngine.CreatePlan(Area, count, MainForm.LayoutType.AutoGrid, 0, 16, 39));
        }
    }
}
