/*
 * Carries one guide curve for the remesher: its points, a strength and an integer type, written
 * out as one curve block.
 */
using Rhino.Geometry;

namespace QuadRemesh.EngineClasses
{
    public class QuadRemeshCurve
    {
        public Point3f[] CurvePoints
        {
            get;
            set;
        }

        public float CurveStrength
        {
            get;
            set;
        }

        public int CurveType
        {
            get;
            set;
        }
    }
}
