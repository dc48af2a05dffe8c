namespace LanlaZa.ShadeMeasurement
{
    public class Linefit
    {
        /// <summary>
        /// a is the intercept and b the slope, so the line is y = a + b·x.
        /// </summary>
        public Linefit(double a, double b)
        {
            Intersect = a;
            Slope = b;
        }

        /// <summary>
        /// Return the estimated x value for the given y value.
        /// </summary>
        /// <param name="y"></param>
        /// <returns></returns>
        public double GetX(double y)
        {
            // Solves y = a + b·x for x; for a = 2, b = 0.5 and y = 3 it gives 2. A slope of zero
            // divides by zero.
            return (y - Intersect) / Slope;
        }

        public double Intersect { get; set; }
        public double Slope { get; set; }
    }
}
