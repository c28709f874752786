// Stand-in for the Rhino host's display (RhinoCommon's Rhino.Display): conduits draw into a pipeline that
// writes one line for each object drawn.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayConduit
    {
        private static readonly List<DisplayConduit> m_enabled = new List<DisplayConduit>();

        internal static IEnumerable<DisplayConduit> EnabledConduits => m_enabled;

        // Puts the conduit into the views' draw list, or takes it out
        public bool Enabled
        {
            get => m_enabled.Contains(this);
            set
            {
                m_enabled.Remove(this);
                if (value)
                {
                    m_enabled.Add(this);
                }
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
        }

        protected virtual void PostDrawObjects(DrawEventArgs e)
        {
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }

        internal void Draw(DrawEventArgs e)
        {
            CalculateBoundingBox(new CalculateBoundingBoxEventArgs());
            PostDrawObjects(e);
            DrawForeground(e);
        }
    }

    public class CalculateBoundingBoxEventArgs
    {
        private BoundingBox m_box = BoundingBox.Unset;

        /// <summary>
        /// The box is kept in a private field that nothing reads, so it sets no view bounds,
        /// whereas Rhino uses it to extend what the views draw.
        /// </summary>
        public void IncludeBoundingBox(BoundingBox box)
        {
            m_box.Union(box.Min);
            m_box.Union(box.Max);
        }
    }

    public class DrawEventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, RhinoViewport viewport)
        {
            RhinoDoc = doc;
            Viewport = viewport;
        }

        public RhinoDoc RhinoDoc { get; }

        public RhinoViewport Viewport { get; }

        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public class DisplayMaterial
    {
        public Color Diffuse { get; set; }

        public double Transparency { get; set; }
    }

    public class DisplayModeDescription
    {
        /// <summary>
        /// Always true, as if every view were shaded; in Rhino the answer depends on the view's
        /// display mode.
        /// </summary>
        public bool ShadedPipelineRequired => true;
    }

    public class RhinoViewport
    {
        public DisplayModeDescription DisplayMode { get; } = new DisplayModeDescription();

        public Plane ConstructionPlane()
        {
            return Plane.WorldXY;
        }
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
    }

    public class DisplayPipeline
    {
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => RhinoApp.WriteLine($"Preview: shaded mesh, {mesh.Faces.Count} faces");

        public void DrawMeshWires(Mesh mesh, Color color) => RhinoApp.WriteLine($"Preview: mesh wires, {mesh.Faces.Count} faces");

        public void DrawSubDShaded(SubD subd, DisplayMaterial material) => RhinoApp.WriteLine($"Preview: shaded SubD, {subd.Faces.Count} faces");

        public void DrawSubDWires(SubD subd, Color wireColor, float wireWidth) => RhinoApp.WriteLine($"Preview: SubD wires, {subd.Faces.Count} faces");
    }
}
