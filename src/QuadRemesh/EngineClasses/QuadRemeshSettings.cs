/*
 * Holds the options for one remesh run. By default it asks for 2000 quads, edge length 1.0 and
 * adaptive size 50, with adaptive quad count and hard edge detection on. The engine copies these
 * values and may rewrite the count, adaptivity and symmetry axis in its copy. The file writer then
 * turns the copy into key=value lines, with faces mode 0, 1 or other choosing the polygon group
 * lines.
 */
namespace QuadRemesh.EngineClasses
{
    public class QuadRemeshSettings
    {
        public bool UseTargetEdgeLength
        {
            get;
            set;
        }

        public int TargetQuadCount
        {
            get;
            set;
        } = 2000;

        public double TargetEdgeLength
        {
            get;
            set;
        } = 1.0;

        public double AdaptiveSize
        {
            get;
            set;
        } = 50.0;

        public bool AdaptiveQuadCount
        {
            get;
            set;
        } = true;

        public bool DetectHardEdges
        {
            get;
            set;
        } = true;

        public string SymmetryAxis
        {
            get;
            set;
        } = string.Empty;

        public bool UseIndexedNormals
        {
            get;
            set;
        }

        public int FreezeBorders = 0;

        public int UseBrepFacesMode
        {
            get;
            set;
        }
    }
}
