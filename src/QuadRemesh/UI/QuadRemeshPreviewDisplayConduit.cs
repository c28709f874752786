/*
 * Draws a remesh preview in Rhino viewports, as either a mesh or a SubD depending on DrawSubD.
 * Setting DisplayMesh or DisplaySubD updates one shared bounding box, which CalculateBoundingBox
 * adds to the scene so the viewport does not clip the preview. PostDrawObjects then draws shaded
 * geometry only in shaded modes and always draws wires in the current layer's colour.
 */
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace QuadRemesh.UI
{
    public class QuadRemeshPreviewDisplayConduit : DisplayConduit
    {
        public DisplayMaterial Material { get; set; } = new DisplayMaterial
        {
            Diffuse = Color.White,
            Transparency = 0.0
        };

        private Mesh m_display_mesh;

        public Mesh DisplayMesh
        {
            get => m_display_mesh;
            set
            {
                m_display_mesh = value;
                // A null or invalid mesh leaves the previous box in place, so the box can still
                // belong to earlier geometry.
                if (m_display_mesh is not null && m_display_mesh.IsValid)
                {
                    BoundingBox = m_display_mesh.GetBoundingBox(true);
                }
            }
        }

        private SubD m_display_sub_d;

        public SubD DisplaySubD
        {
            get => m_display_sub_d;
            set
            {
                m_display_sub_d = value;
                // The mesh and SubD setters share one box, so the last valid assignment of either
                // one decides it.
                if (m_display_sub_d is not null && m_display_sub_d.IsValid)
                {
                    BoundingBox = m_display_sub_d.GetBoundingBox(true);
                }
            }
        }

        private BoundingBox m_bounding_box = BoundingBox.Unset;

        public BoundingBox BoundingBox
        {
            get => m_bounding_box;
            set => m_bounding_box = value;
        }

        public bool DrawSubD
        {
            get;
            set;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // An Unset box is skipped, so a conduit with no valid geometry adds nothing to the
            // scene bounds.
            if (BoundingBox.IsValid)
            {
                e.IncludeBoundingBox(BoundingBox);
            }

            base.CalculateBoundingBox(e);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.DrawForeground(e);

            if (DrawSubD)
            {
                if (DisplaySubD is null)
                {
                    return;
                }

                // Draw the mesh using a material.
                if (e.Viewport.DisplayMode.ShadedPipelineRequired) // if viewport is wireframe we don't need to draw material
                {
                    e.Display.DrawSubDShaded(DisplaySubD, Material);
                }
                // SubD wires are drawn 2 pixels thick; the mesh branch uses the default width.
                e.Display.DrawSubDWires(DisplaySubD, e.RhinoDoc.Layers.CurrentLayer.Color, 2);
            }
            else
            {
                if (DisplayMesh is null)
                {
                    return;
                }

                // Draw the mesh using a material.
                if (e.Viewport.DisplayMode.ShadedPipelineRequired) // if viewport is wireframe we don't need to draw material
                {
                    e.Display.DrawMeshShaded(DisplayMesh, Material);
                }
                e.Display.DrawMeshWires(DisplayMesh, e.RhinoDoc.Layers.CurrentLayer.Color);
            }

            base.PostDrawObjects(e);
        }

        /// <summary>
        /// Left empty so nothing is drawn in the foreground pass.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
        }

        public Guid Id
        {
            get;
            // Defaults to Guid.Empty until a caller assigns one.
            set;
        } = Guid.Empty;
    }
}
