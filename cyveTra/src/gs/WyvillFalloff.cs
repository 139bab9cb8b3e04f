using g3;

namespace gs
{
    /// <summary>
    /// Wyvill Falloff function, commonly used in implicit surface modeling. 
    /// Goes from 1 -> 0 over range[0,1]. You can specify a ConstantRange 
    /// at the start of the interval, in which case there is a range at the start of
    /// the interval where the function is 1, and then falls to 0 over
    /// the remainder (this is WyvillFalloff compressed onto [c,1])
    /// </summary>
    public class WyvillFalloff : IFalloffFunction
    {
        /// <summary>
        /// Input is clamped first, so t below 0 returns the value at 0 and t above 1 returns the
        /// value at 1.
        /// </summary>
        public double FalloffT(double t)
        {
            t = MathUtil.Clamp(t, 0, 1);
            if (ConstantRange <= 0)
                return MathUtil.WyvillFalloff01(t);
            else
                return MathUtil.WyvillFalloff(t, ConstantRange, 1.0);
        }

        /// <summary>
        /// Values above zero pass through to WyvillFalloff over the interval [ConstantRange, 1];
        /// zero or below uses the unshifted curve.
        /// </summary>
        public double ConstantRange = 0;

        public IFalloffFunction Duplicate()
        {
            // The copy shares no state with the original, since ConstantRange is the only field.
            return new WyvillFalloff() { ConstantRange = this.ConstantRange };
        }
    }
}
