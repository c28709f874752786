/*
 * Groups the remesher settings with preview options in plain auto-properties that have no
 * validation, so unset values stay at their type defaults.
 */
using Eto.Drawing;
using Eto.Forms;
using QuadRemesh.EngineClasses;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Geometry.Collections;
using Rhino.DocObjects;

namespace QuadRemesh.UI
{
    public class QuadRemeshPreviewSettings
    {
        /// <summary>
        /// Null until a caller assigns it, since nothing here creates one.
        /// </summary>
        public QuadRemeshSettings RemesherSettings { get; set; }

        public bool RefitMesh { get; set; }

        public bool CreateSubD { get; set; }

        public int CurveInterpType { get; set; }

        public double WeldAngle { get; set; }

        public bool CreaseSubD { get; set; }
    }
}
