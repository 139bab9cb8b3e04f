// Stand-in for geometry3Sharp (namespace g3): the clamp and falloff helpers and the falloff
// interface that the gs falloff classes use.
namespace g3
{
    /// <summary>A function falling from 1 at t = 0 to 0 at t = 1.</summary>
    public interface IFalloffFunction
    {
        double FalloffT(double t);
        IFalloffFunction Duplicate();
    }

    public static class MathUtil
    {
        public static double Clamp(double f, double low, double high)
        {
            return f < low ? low : (f > high ? high : f);
        }

        /// <summary>Wyvill's kernel (1 - t^2)^3 on [0,1].</summary>
        public static double WyvillFalloff01(double t)
        {
            double a = 1 - t * t;
            return a * a * a;
        }

        /// <summary>1 up to inner, 0 from outer on, Wyvill's kernel in between.</summary>
        public static double WyvillFalloff(double t, double inner, double outer)
        {
            if (t <= inner)
                return 1;
            if (t >= outer)
                return 0;
            return WyvillFalloff01((t - inner) / (outer - inner));
        }
    }
}
