using g3;

namespace gs
{
    /// <summary>
    /// Linear falloff function, goes from 1 -> 0 over range[0,1]. 
    /// If ConstantRange is set, there is a range at the start of
    /// the interval where the function is 1, and then falls to 0 over
    /// the remainder.
    /// </summary>
    public class LinearFalloff : IFalloffFunction
    {
        /// <summary>
        /// Example with ConstantRange 0.5: t = 0.75 gives 1 - (0.25 / 0.5) = 0.5.
        /// </summary>
        public double FalloffT(double t)
        {
            t = MathUtil.Clamp(t, 0, 1);
            if (ConstantRange <= 0)
                return 1.0 - t;
            else if (t < ConstantRange)
                return 1.0;
            else
                return 1.0 - ((t - ConstantRange) / (1.0 - ConstantRange));
        }

        /// <summary>
        /// Values of zero or below select the plain curve 1 - t.
        /// </summary>
        public double ConstantRange = 0;

        public IFalloffFunction Duplicate()
        {
            return new LinearFalloff() { ConstantRange = this.ConstantRange };
        }
    }
}
