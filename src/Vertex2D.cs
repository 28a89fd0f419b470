using System;

namespace TalviMex.Controls
{
    // Small auxiliary class for 2D trasformation

    class Vertex2D
    {
        public double X, Y;
        public int rx, ry;

        // Constructor
        public Vertex2D(double x, double y)
        {
            X = x; Y = y;
        }

        // Scale
        public void Scale(double sx, double sy, Vertex2D a)
        {
            // The anchor stays fixed: X=3, a.X=1, sx=2 gives 5.
            X = a.X + (X - a.X) * sx;
            Y = a.Y + (Y - a.Y) * sy;
        }

        // Translate
        public void Transpose(int incX, int incY)
        {
            X = X + incX;
            Y = Y + incY;
        }

        // Screen coordinates relative to the given centre, Y axis pointing up
        public void Perspective(int cnx, int cny)
        {
            // Convert.ToInt32 rounds halves to even (2.5 gives 2) and throws OverflowException for
            // values outside the int range.
            rx = Convert.ToInt32(cnx + X);
            ry = Convert.ToInt32(cny - Y);
        }
    }
}
