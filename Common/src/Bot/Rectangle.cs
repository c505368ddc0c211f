namespace Common.Bot
{
    /// <summary>
    /// Navigation bounds in cells (X, Y the first cell; Width, Height the cell counts). A class,
    /// so "no bounds" is null.
    /// </summary>
    public class Rectangle
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}
