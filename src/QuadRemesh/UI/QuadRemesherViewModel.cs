using QuadRemesh.EngineClasses;
using QuadRemesh.UI;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace QuadRemesh.UI
{
    /// <summary>
    /// Represents a model view of the UI
    /// MVVM pattern https://learn.microsoft.com/en-us/dotnet/architecture/maui/mvvm#the-mvvm-pattern
    /// </summary>
    public class QuadRemesherViewModel : ViewModel
    {
        /// <summary>
        /// Backing count for SelectedObjectCount; its setter also raises change notices for
        /// SelectedObjectText and EnablePanel, which are both derived from it.
        /// </summary>
        private int m_selected_object_count;
        /// <summary>
        /// Index into SymmetryAxisOptions; 0 stands for no symmetry and turns into an empty
        /// SymmetryAxis string.
        /// </summary>
        private int m_symmetry_selected_index;
        /// <summary>
        /// Store that LoadSettings reads and SaveSettings writes; assigning it through the
        /// PersistentSettings property loads all values at once.
        /// </summary>
        private PersistentSettings m_settings;

        private bool m_detect_hard_edges;
        /// <summary>
        /// Settings snapshot taken at the start of the last PreviewClick run; IsPreviewDirty
        /// compares the current values against it, and while it is null every check reports dirty.
        /// </summary>
        private QuadRemeshPreviewSettings m_preview_settings;
        /// <summary>
        /// The document is kept as a serial number and resolved by the Document property on each
        /// access; a view model built with a null document keeps 0 here.
        /// </summary>
        public uint DocumentRuntimeSerialNumber { get; set; }
        /// <summary>
        /// Re-entrancy guard: PreviewClick is called from many setters and sets FaceCount and
        /// AverageEdgeLength itself, so a nested call while a run is in progress returns at once.
        /// </summary>
        private bool m_generating_preview = false;
        private readonly string m_select_remesh_options = Localization.LocalizeString("Select quad mesh options", 42);
        /// <summary>
        /// When true, CreateQuadMesh remeshes through Mesh.QuadRemeshAsync with
        /// QuadRemeshParameters; when false, it uses QuadRemeshEngine with the sampled guide curves
        /// from ConstructGuideCurves.
        /// </summary>
        private bool m_use_rhinocommon_remeshing = true;
        private readonly string m_face_count_label = Localization.LocalizeString("Face Count: ", 43);
        private readonly string m_average_edge_label = Localization.LocalizeString("Average Edge: ", 44);

        private bool m_convert_to_sub_d;


        /// <summary>
        /// Engine-side copy of the UI values; setters write into it, GetParameters and
        /// GetPreviewSettings read from it, and ResetUiValuesClick replaces it with a new default
        /// instance.
        /// </summary>
        public QuadRemeshSettings EngineSettings { get; set; } = new QuadRemeshSettings();

        public List<string> BrepFaceOptions { get; set; } = new List<string>()
        {
            Localization.LocalizeString("Off", 45),
            Localization.LocalizeString("Smart", 46),
            Localization.LocalizeString("Strict", 47)
        };
        /// <summary>
        /// SymmetrySelectedIndex uses these labels directly: index 0 yields an empty axis string
        /// and any other index stores the localized label text as SymmetryAxis.
        /// </summary>
        public List<string> SymmetryAxisOptions { get; set; } = new List<string>()
        {
            Localization.LocalizeString("None", 48),
            Localization.LocalizeString("X", 49),
            Localization.LocalizeString("Y", 50),
            Localization.LocalizeString("Z", 51)
        };

        /// <summary>
        /// A plain auto property, so changing it triggers no preview, but it is part of the preview
        /// snapshot and is persisted.
        /// </summary>
        public double WeldAngle { get; set; } = 22.5;

        /// <summary>
        /// Shown in place of the face count and edge length when more than one object is selected.
        /// </summary>
        readonly string m_varies = Localization.LocalizeString("(varies)", 52);
        /// <summary>
        /// Ids of SubDs added to the document by ApplyButtonClick and MakeSubDMesh;
        /// ApplyButtonClick uses them to select the new objects and to decide whether inputs may be
        /// deleted.
        /// </summary>
        public List<Guid> SubDGuids { get; set; } = new List<Guid>();

        //Guide Curve Stuff
        private int m_curve_interpolation_type_selected_index;

        /// <summary>
        /// The selected index minus one gives the curve type or influence value: None gives -1,
        /// Approximate 0, Create Edge Ring 1 and Create Edge Loop 2.
        /// </summary>
        public List<string> CurveTypeList { get; set; } = new List<string>()
        {
            Localization.LocalizeString("None", 55),
            Localization.LocalizeString("Approximate", 56),
            Localization.LocalizeString("Create Edge Ring", 57),
            Localization.LocalizeString("Create Edge Loop", 58)
        };

        /// <summary>
        /// Guide curves sampled into point arrays by ConstructGuideCurves, in the form
        /// QuadRemeshEngine takes.
        /// </summary>
        List<QuadRemeshCurve> m_curves = new List<QuadRemeshCurve>();
        /// <summary>
        /// NURBS copies of the picked guide curves in world coordinates; CreateQuadMesh swaps in
        /// transformed copies while it runs and restores this list in its finally block.
        /// </summary>
        List<NurbsCurve> m_nurbs_curves = new List<NurbsCurve>();
        private bool m_curve_type_controls_enabled;
        /// <summary>
        /// Replaced with a fresh source before each preview run and each apply; the Escape handler
        /// and DialogCancelled cancel it, and both remesh paths receive it.
        /// </summary>
        public CancellationTokenSource CancelToken = new CancellationTokenSource();
        /// <summary>
        /// The three axis flags; SetSymmetryString joins them into the engine's axis string and
        /// GetParameters turns them into QuadRemeshSymmetryAxis flags.
        /// </summary>
        private bool m_symmetry_x;
        private bool m_symmetry_y;
        private bool m_symmetry_z;
        // end of Guide Curve
        private bool m_enable_target_quad_count;
        private bool m_enable_target_edge_length;
        private bool m_preview;//preview button
        private bool m_hide_doc_objects;
        private int m_target_quad_count;
        private double m_adaptive_size;
        private bool m_interpolate_sub_d;
        private bool m_adaptive_quad_count;
        private bool m_sub_d_crease;
        private bool m_subDCreaseCorners;
        /// <summary>
        /// Starts at 1 until LoadSettings or the UI assigns a value.
        /// </summary>
        private double m_target_edge_length = 1;
        private bool m_deleteInputObjects;
        /// <summary>
        /// Raw face count without its label; the FaceCount getter adds the label or replaces the
        /// value with the "(varies)" text.
        /// </summary>
        private string m_face_count = string.Empty;
        /// <summary>
        /// Raw average edge text, including the unit name; ApplyButtonClick and
        /// AddQuadMeshToDocument treat an empty string or "0" as not yet computed.
        /// </summary>
        private string m_average_edge_length = string.Empty;
        /// <summary>
        /// Inputs to remesh, in the order that PreviewClick and ApplyButtonClick loop over;
        /// replaced wholesale by FindSelectedObjects or SetSelectedObjects.
        /// </summary>
        private List<RhinoObject> SelectedObjects { get; set; } = new List<RhinoObject>();
        /// <summary>
        /// One preview conduit per remeshed input, matched to its input by conduit Id equal to the
        /// object's Id.
        /// </summary>
        private List<QuadRemeshPreviewDisplayConduit> m_display_conduits = new List<QuadRemeshPreviewDisplayConduit>();
        /// <summary>
        /// Subscribes to no events and leaves DocumentRuntimeSerialNumber at 0, so selection and
        /// document access depend on the caller setting them.
        /// </summary>
        public QuadRemesherViewModel() { }


        /// <summary>
        /// Ties the view model to a document and starts following its selection until
        /// RemoveDocumentEventHandlers runs on apply or cancel.
        /// </summary>
        public QuadRemesherViewModel(RhinoDoc doc)
        {
            DocumentRuntimeSerialNumber = doc?.RuntimeSerialNumber ?? 0;

            m_display_conduits = new List<QuadRemeshPreviewDisplayConduit>();

            // These are static events, so the subscriptions keep this view model alive until they
            // are removed.
            RhinoDoc.SelectObjects += RhinoDoc_SelectObjects;
            RhinoDoc.DeselectAllObjects += RhinoDoc_DeselectAllObjects;
            RhinoDoc.DeselectObjects += RhinoDoc_DeselectObjects;
            // The first Idle tick reads whatever is selected when the dialog opens.
            RhinoApp.Idle += RhinoApp_Idle;
         }

        /// <summary>
        /// Once the options are applied or cancelled, the view model stops following the document's selection.
        /// </summary>
        private void RemoveDocumentEventHandlers()
        {
            // Called before ApplyButtonClick changes the document, so that selecting the newly
            // created objects does not feed them back in as remesh input.
            RhinoDoc.SelectObjects -= RhinoDoc_SelectObjects;
            RhinoDoc.DeselectAllObjects -= RhinoDoc_DeselectAllObjects;
            RhinoDoc.DeselectObjects -= RhinoDoc_DeselectObjects;
            RhinoApp.Idle -= RhinoApp_Idle;
        }

        private void RhinoDoc_DeselectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            // A selection change only re-arms the Idle handler; the selection is read later in
            // RhinoApp_Idle, once the change has settled.
            RhinoApp.Idle += RhinoApp_Idle;
        }

        private void RhinoDoc_DeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            RhinoApp.Idle += RhinoApp_Idle;
        }

        private void RhinoDoc_SelectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            RhinoApp.Idle += RhinoApp_Idle;
        }

        /// <summary>
        /// On the Idle event, we collect the current selection of the document
        /// and then stop listening to the Idle event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RhinoApp_Idle(object sender, EventArgs e)
        {
            // have to do this in the IDLE event in case the use has just un-selected everything.
            // because otherwise, we would not be able to detect the change to null.
            FindSelectedObjects();
            // Unsubscribing stops the selection read from running on every idle tick until the
            // next selection event re-arms it.
            RhinoApp.Idle -= RhinoApp_Idle;
        }

        #region ui properties

        /// <summary>
        /// The number of selected objects, sets the SelectedObjectText property and raises the PropertyChanged event.
        /// </summary>
        public string SelectedObjectText
        {
            // A count of 1 gives the singular text; any other count, 0 included, uses the plural
            // format, so 3 gives "3 objects selected".
            get { return (1 == SelectedObjectCount) ? Localization.LocalizeString("1 object selected", 868) : string.Format(Localization.LocalizeString("{0} objects selected", 869), SelectedObjectCount); }
        }
        private int SelectedObjectCount
        {
            get => m_selected_object_count;
            set
            {
                SetProperty(value, ref m_selected_object_count);
                RaisePropertyChanged(nameof(SelectedObjectText));
                // EnablePanel is computed from the count and has no setter, so its change notice
                // has to be raised here.
                RaisePropertyChanged(nameof(EnablePanel));
            }
        }
        public int TargetQuadCount
        {
            get { return m_target_quad_count; }
            set
            {
                SetProperty(value, ref m_target_quad_count);
                EngineSettings.TargetQuadCount = m_target_quad_count;
                // No Preview check here; PreviewClick returns early on its own when Preview is
                // off.
                PreviewClick();
            }
        }
        public double AdaptiveSize
        {
            get { return m_adaptive_size; }
            set
            {
                SetProperty(value, ref m_adaptive_size);
                EngineSettings.AdaptiveSize = value;
                // Same guard that PreviewClick applies at its start, so either way no remesh
                // happens while Preview is off.
                if (Preview)
                {
                    PreviewClick();
                }
            }
        }
        public bool AdaptiveQuadCount
        {
            get => m_adaptive_quad_count;
            set
            {
                SetProperty(value, ref m_adaptive_quad_count);
                EngineSettings.AdaptiveQuadCount = value;
                PreviewClick();
            }
        }
        /// <summary>
        /// Lower bound for the target edge length, equal to the active document's absolute
        /// tolerance; TargetEdgeLength clamps to the same value.
        /// </summary>
        public double MinEdgeLength
        {
            get
            {
                // Returns the document's absolute tolerance.
                return RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            }
        }
        public double TargetEdgeLength
        {
            get { return m_target_edge_length; }
            set
            {
                // Clamps only while edge-length mode is active: with a tolerance of 0.001, a value
                // of 0.0002 is stored as 0.001. In quad-count mode the value is stored as given.
                if (value < RhinoDoc.ActiveDoc.ModelAbsoluteTolerance && EngineSettings.UseTargetEdgeLength)
                {
                    value = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
                }
                SetProperty(value, ref m_target_edge_length);
                EngineSettings.TargetEdgeLength = m_target_edge_length;
                PreviewClick();
            }
        }
        public bool EnablePanel
        {
            // The panel is enabled only when at least one object is selected.
            get { return SelectedObjectCount > 0; }
        }
        public bool EnableTargetQuadCount
        {
            get => m_enable_target_quad_count;
            set
            {
                SetProperty(value, ref m_enable_target_quad_count);
                // The two sizing modes are exclusive in the engine settings: enabling the target
                // quad count turns edge-length mode off and disabling it turns edge-length mode
                // on. EnableTargetEdgeLength only stores its flag and leaves EngineSettings
                // untouched.
                EngineSettings.UseTargetEdgeLength = !value;
                PreviewClick();
            }
        }
        public bool EnableTargetEdgeLength
        {
            get => m_enable_target_edge_length;
            set { SetProperty(value, ref m_enable_target_edge_length); }
        }
        public bool EnableBrepFacesDropDown
        {
            // True when any selected object is a brep or an extrusion.
            get => SelectedObjects.Count(c => c.ObjectType == ObjectType.Brep || c.ObjectType == ObjectType.Extrusion) > 0;
        }

        public bool SymmetryX
        {
            get => m_symmetry_x;
            set
            {
                SetProperty(value, ref m_symmetry_x);
                SetSymmetryString();
            }
        }

        public bool SymmetryY
        {
            get => m_symmetry_y;
            set
            {
                SetProperty(value, ref m_symmetry_y);
                SetSymmetryString();
            }
        }
        public bool SymmetryZ
        {
            get => m_symmetry_z;
            set
            {
                SetProperty(value, ref m_symmetry_z);
                SetSymmetryString();
            }
        }
        /// <summary>
        /// Joins the enabled axes in X, Y, Z order no matter which flag changed: X and Z on gives
        /// "XZ", none gives an empty string.
        /// </summary>
        public void SetSymmetryString()
        {
            var axisString = string.Empty;
            if (SymmetryX)
            {
                axisString = "X";
            }
            if (SymmetryY)
            {
                axisString += "Y";
            }
            if (SymmetryZ)
            {
                axisString += "Z";
            }

            EngineSettings.SymmetryAxis = axisString;
            // The axis string is part of the preview snapshot, so PreviewClick remeshes for the
            // new symmetry when Preview is on.
            PreviewClick();
        }
        private SubDCreationOptions GetSubDCreationOptions()
        {

            // Used by the preview conduits, UpdateSubDOption and MakeSubDMesh, so preview and
            // applied SubDs are built with the same crease and corner rules: creases at doubled
            // mesh edges, convex corners up to 120 degrees and concave corners from 240 degrees.
            return new SubDCreationOptions
            {
                InteriorCreaseTest = SubDCrease ? SubDCreationOptions.InteriorCreaseOption.AtMeshDoubleEdge : SubDCreationOptions.InteriorCreaseOption.None,

                // Set the convex corner angle. 
                ConvexCornerTest = SubDCreaseCorners ? SubDCreationOptions.ConvexCornerOption.AtMeshCorner : SubDCreationOptions.ConvexCornerOption.None,
                MaximumConvexCornerAngleRadians = RhinoMath.ToRadians(120.0),

                // Set the concave corner angle.
                ConcaveCornerTest = SubDCreaseCorners ? SubDCreationOptions.ConcaveCornerOption.AtMeshCorner : SubDCreationOptions.ConcaveCornerOption.None,
                MinimumConcaveCornerAngleRadians = RhinoMath.ToRadians(240.0),

                InterpolateMeshVertices = InterpolateSubD
            };
        }
        public int SymmetrySelectedIndex
        {
            get { return m_symmetry_selected_index; }
            set
            {
                SetProperty(value, ref m_symmetry_selected_index);
                // Index 0 clears the axis; any other index stores that label, so index 2 stores
                // the label for Y.
                EngineSettings.SymmetryAxis = (value == 0) ? string.Empty : SymmetryAxisOptions[value];
                PreviewClick();
            }
        }
        /// <summary>
        /// Plain auto property: it triggers no preview of its own, but CreateQuadMesh reads it on
        /// each remesh and it is part of the preview snapshot.
        /// </summary>
        public bool RefitMeshResult { get; set; }
        public bool ConvertToSubD
        {
            get => m_convert_to_sub_d;
            set
            {
                SetProperty(value, ref m_convert_to_sub_d);
                // UpdateSubDOption rebuilds the SubD previews from the existing conduit meshes
                // instead of remeshing.
                UpdateSubDOption();
            }
        }
        public string FaceCount
        {
            // Zero or one selected object shows the stored count; two or more show the "(varies)"
            // text.
            get => SelectedObjectCount <= 1 ? $"{m_face_count_label} {m_face_count}" : $"{m_face_count_label} {m_varies}";
            // The private setter stores only the raw value; the getter adds the label on each
            // read.
            private set { SetProperty(value, ref m_face_count); }
        }
         public string AverageEdgeLength
        {
            get => SelectedObjectCount <= 1 ? $"{m_average_edge_label} {m_average_edge_length}" : $"{m_average_edge_label} {m_varies}";
            private set { SetProperty(value, ref m_average_edge_length); }
        }
       public bool SubDCrease
        {
            get => m_sub_d_crease;
            set
            {
                SetProperty(value, ref m_sub_d_crease);
                UpdateSubDOption();
            }
        }
        public bool SubDCreaseCorners
        {
            get => m_subDCreaseCorners;
            set
            {
                SetProperty(value, ref m_subDCreaseCorners);
                UpdateSubDOption();
            }
        }
        public bool Preview
        {
            get => m_preview;
            set
            {
                SetProperty(value, ref m_preview);
                // Turning preview on remeshes only if settings changed since the last snapshot,
                // otherwise the existing conduits are re-enabled; turning it off hides the
                // conduits and shows any hidden inputs again.
                if (m_preview)
                {
                    if (IsPreviewDirty())
                    {
                        PreviewClick();
                    }
                    else
                    {
                        ToggleDisplayConduit(true, true);
                    }
                }
                else
                {
                    ToggleDisplayConduit(false, true);
                    // Hiding the inputs only makes sense next to a preview, so they are shown
                    // again through HideDocObjects and HideObjects.
                    HideDocObjects = false;
                }
                RaisePropertyChanged(nameof(FaceCount));

            }
        }
        public bool HideDocObjects
        {
            get => m_hide_doc_objects;
            set
            {
                SetProperty(value, ref m_hide_doc_objects);
                // Hides or shows every object in SelectedObjects.
                HideObjects(m_hide_doc_objects);

            }
        }
        public bool DeleteInputObjects
        {
            get => m_deleteInputObjects;
            set { SetProperty(value, ref m_deleteInputObjects); }
        }
        #endregion

        #region UI Events
        /// <summary>
        /// Commits the remesh: inputs are shown again, results are added inside one undo record,
        /// inputs may be deleted, the new objects are selected, settings are saved and the preview
        /// conduits are cleared.
        /// </summary>
        public void ApplyButtonClick()
        {
            RemoveDocumentEventHandlers();
            // Runs before the undo record is opened, so showing the inputs again is not part of
            // the undoable step.
            HideObjects(false);
            // begin undo record
            var undo_record_serial_number = Document.BeginUndoRecord(Localization.LocalizeString("QuadRemesh", 1));

            // Ids of meshes added here; along with SubDGuids they decide whether inputs are
            // deleted and what gets selected.
            var created_mesh_ids = new List<Guid>();
            // Pressing Escape during the loop cancels CancelToken and clears the conduits.
            RhinoApp.EscapeKeyPressed += RhinoApp_EscapeKeyPressed;

            // clear cancel token
            CancelToken = new CancellationTokenSource();
            // Without a preview there are no conduit results, so each object is remeshed now; with
            // a preview, the conduit meshes or SubDs are added as they are.
            if (!Preview)
            {
                for (var i = 0; i < SelectedObjects.Count; i++)
                {
                    var getter = new GetCancel();
                    getter.SetCommandPrompt(string.Format(Localization.LocalizeString("Creating quad mesh {0} of {1} <Press ESC to cancel>", 53), i + 1, SelectedObjects.Count));
                    // With preview false, CreateQuadMesh returns the mesh to add, or null when it
                    // failed, was cancelled, or already added a SubD itself through MakeSubDMesh.
                    var async_task = CreateQuadMesh(SelectedObjects[i], false);
                    if (getter.Wait(async_task, Document) == Result.Success)
                    {
                        var result_mesh = async_task.Result;
                        if (result_mesh != null)
                        {
                            // Computes the edge text only if no earlier preview or object has set
                            // it.
                            if (m_average_edge_length == string.Empty || m_average_edge_length == "0")
                            {
                                GetAverageEdgeLength(result_mesh);
                            }
                            RhinoApp.WriteLine(string.Format(Localization.LocalizeString("Created 1 re-meshed object - average edge length {0}, {1} faces and {2} vertices", 54), m_average_edge_length, result_mesh?.Faces.Count, result_mesh?.Vertices.Count));
                            // Attributes are duplicated so the input's own attributes stay
                            // unchanged, and the group membership is dropped so the result is not
                            // grouped with the input.
                            var attributes = SelectedObjects[i].Attributes.Duplicate();
                            attributes.RemoveFromAllGroups();

                            // A nonzero ReferenceModelSerialNumber marks an object from a
                            // reference model; its result is placed on the current layer instead
                            // of the input's layer.
                            if (SelectedObjects[i].ReferenceModelSerialNumber != 0)
                            {
                                attributes.LayerIndex = Document.Layers.CurrentLayerIndex;
                            }
                            var id = Document.Objects.AddMesh(result_mesh, attributes);
                            created_mesh_ids.Add(id);
                        }
                    }
                }
            }
            else
            {
                // Each conduit's Id is the Id of the input it previews, which is how the matching
                // input and its attributes are found.
                foreach (var conduit in m_display_conduits)
                {
                    // create a new object
                    var input_object = SelectedObjects.First(c => c.Id == conduit.Id);
                    var attributes = input_object.Attributes.Duplicate();
                    attributes?.RemoveFromAllGroups();

                    if (attributes != null)
                    {
                        if (input_object.ReferenceModelSerialNumber != 0)
                        {
                            attributes.LayerIndex = Document.Layers.CurrentLayerIndex;
                        }
                    }
                    // Three cases: a mesh is wanted; a SubD is wanted and the preview built one;
                    // or a SubD is wanted but conversion failed, so the mesh is added with a
                    // message. A conduit without a mesh while ConvertToSubD is off adds nothing.
                    if (conduit.DisplayMesh != null && !ConvertToSubD)
                    {
                        AddQuadMeshToDocument(conduit, attributes, ref created_mesh_ids);
                    }
                    // We have a valid SubD and want to add it to the document
                    else if (conduit.DisplaySubD != null && ConvertToSubD)
                    {
                        var id = Document.Objects.AddSubD(conduit.DisplaySubD, attributes);
                        SubDGuids.Add(id);
                    }
                    // We have a SubD and we DO NOT want to add it to the document
                    else if (conduit.DisplaySubD == null && ConvertToSubD)
                    {
                        AddQuadMeshToDocument(conduit, attributes, ref created_mesh_ids);
                        RhinoApp.WriteLine(Localization.LocalizeString("QuadRemesh to SubD has failed. Mesh contains errors.", 70));
                    }
                }
            }
            // Removed once the remesh loop is done, so Escape no longer touches the token or the
            // conduits.
            RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;

            if (DeleteInputObjects)
            {
                // Inputs are deleted only when something was created, so a run where every object
                // fails or is cancelled keeps the originals.
                if (created_mesh_ids.Any() || SubDGuids.Any())
                {
                    foreach (var o in SelectedObjects)
                    {
                        Document?.Objects.Delete(o.Id, true);
                    }
                }
            }

            // This selects the object after you've apply'd
            if (created_mesh_ids.Any())
            {
                // Replaces the selection with the new meshes; the SubD block below does the same
                // for the new SubDs.
                Document?.Objects.UnselectAll(false);
                Document?.Views.Redraw();
                Document?.Objects.Select(created_mesh_ids);
            }
            if (SubDGuids.Any())
            {
                Document?.Objects.UnselectAll(false);
                Document?.Views.Redraw();
                Document?.Objects.Select(SubDGuids);
            }

            Document?.Views.Redraw();
            RhinoApp.CommandPrompt = string.Empty;

            // A serial number of 0 means BeginUndoRecord opened no record, so there is nothing to
            // end.
            if (undo_record_serial_number > 0)
            {
                Document?.EndUndoRecord(undo_record_serial_number);
            }

            // Clearing the conduits removes the preview geometry now that real objects exist in
            // the document.
            SaveSettings();
            ResetDisplayConduits(true);
        }

        /// <summary>
        /// This adds quad mesh to document. It also returns the guids of the objects
        /// so that the initial objects can be deleted if the delete inputs button is checked.
        /// </summary>
        /// <param name="conduit"></param>
        /// <param name="attributes"></param>
        /// <param name="list_guids"></param>
        private void AddQuadMeshToDocument(QuadRemeshPreviewDisplayConduit conduit, ObjectAttributes attributes, ref List<Guid> list_guids)
        {
            // Computes the edge length from this conduit's mesh only if nothing has been computed
            // yet.
            if (m_average_edge_length == string.Empty || m_average_edge_length == "0")
            {
                GetAverageEdgeLength(conduit.DisplayMesh);
            }
            RhinoApp.WriteLine(string.Format(Localization.LocalizeString("Created 1 re-meshed object - average edge length {0}, {1} faces and {2} vertices", 54), m_average_edge_length, conduit.DisplayMesh?.Faces.Count, conduit.DisplayMesh?.Vertices.Count));
            // Adds the conduit's preview mesh with the given attributes and records its id in the
            // caller's list.
            var id = Document.Objects.AddMesh(conduit.DisplayMesh, attributes);
            list_guids.Add(id);
        }

        /// <summary>
        /// Cancels the running remesh through CancelToken, which both remesh paths receive and
        /// PreviewClick checks after its loop, and drops all preview conduits.
        /// </summary>
        private void RhinoApp_EscapeKeyPressed(object sender, EventArgs e)
        {
            CancelToken.Cancel();
            ResetDisplayConduits(true);
            // Unsubscribes itself, so each subscription handles a single key press.
            RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
        }

        public bool CurveTypeControlsEnabled
        {
            get { return m_curve_type_controls_enabled; }
            set { SetProperty(value, ref m_curve_type_controls_enabled); }
        }

        public int CurveInterpolationTypeSelectedIndex
        {
            get => m_curve_interpolation_type_selected_index;
            set { SetProperty(value, ref m_curve_interpolation_type_selected_index); }
        }

        /// <summary>
        /// Lets the user pick guide curves while the dialog is open; earlier curves are dropped and
        /// the curve controls are disabled first, so a cancelled pick leaves no guide curves.
        /// </summary>
        public void GetGuideCurves()
        {
            // The inputs are unselected before picking, and EnableSelPrevious is turned off, so
            // the remesh inputs do not count as guide-curve picks.
            Document?.Objects.UnselectAll(false);
            Document?.Views.Redraw();
            m_nurbs_curves = new List<NurbsCurve>();
            m_curves = new List<QuadRemeshCurve>();
            CurveTypeControlsEnabled = false;
            CurveInterpolationTypeSelectedIndex = 0;

            GetObject get_object = new GetObject();
            get_object.EnableSelPrevious(false);
            get_object.GeometryFilter = ObjectType.Curve;
            get_object.SetCommandPrompt(Localization.LocalizeString("Select Guide Curves", 59));
            get_object.GroupSelect = true;
            // At least one curve, with no upper limit.
            get_object.GetMultiple(1, 0);

            // The input selection is restored whatever the pick result, since UnselectAll cleared
            // it above.
            Document?.Objects.Select(SelectedObjects.Select(c => c.Id).ToArray());
            Document?.Views.Redraw();

            if (get_object.Result() != GetResult.Object)
                return;

            foreach (var curve_ref in get_object.Objects())
            {
                if (curve_ref.Geometry() is Curve c)
                {
                    // ToNurbsCurve yields a new NurbsCurve, so later translations and transforms
                    // leave the document curves in place; invalid conversions are skipped.
                    var nurbs_curve = c.ToNurbsCurve();

                    if (nurbs_curve.IsValid)
                        m_nurbs_curves.Add(nurbs_curve);
                }
            }

            CurveTypeControlsEnabled = true;
            // Index 1 is Approximate, the default mode once curves are present.
            CurveInterpolationTypeSelectedIndex = 1;
        }

        /// <summary>
        /// Moves each stored guide curve in place; with no curves there is nothing to do.
        /// </summary>
        private void TranslateGuideCurves(Vector3d directionVector3D)
        {
            if (m_nurbs_curves == null || m_nurbs_curves.Count == 0)
            {
                return;
            }

            foreach (var guide_curve in m_nurbs_curves)
            {
                guide_curve.Translate(directionVector3D);
            }
        }

        /// <summary>
        /// Applies the transform to each stored guide curve in place, as CreateQuadMesh does with
        /// the construction plane transform.
        /// </summary>
        private void TransformGuideCurves(Transform xForm)
        {
            if (m_nurbs_curves == null || m_nurbs_curves.Count == 0)
            {
                return;
            }
            foreach (var guide_curve in m_nurbs_curves)
            {
                guide_curve.Transform(xForm);
            }
        }

        /// <summary>
        /// Samples each guide curve into 101 points at normalized arc-length steps of 0.01, from 0
        /// to 1 inclusive, stored as floats with full strength and the curve type taken from the
        /// drop-down.
        /// </summary>
        private void ConstructGuideCurves()
        {
            if (m_nurbs_curves == null || m_nurbs_curves.Count == 0)
            {
                return;
            }

            m_curves = new List<QuadRemeshCurve>();

            // -1 means no entry is selected in the drop-down, which leaves m_curves empty.
            if (CurveInterpolationTypeSelectedIndex == -1)
            {
                // there are no valid guide curves.
                return;
            }
            foreach (var guide_curve in m_nurbs_curves)
            {
                var curve = new QuadRemeshCurve();
                var new_curve_points = new List<Point3f>();
                // Create the curve point sample.
                for (var t = 0; t <= 100; t++)
                {
                    // For example t = 50 gives 0.5, the point halfway along the curve's length.
                    var normalized_curve_length_param = 0.01 * t; // was using startparam as a double.
                    var new_point = guide_curve.PointAtNormalizedLength(normalized_curve_length_param);
                    new_curve_points.Add(new Point3f((float)new_point.X, (float)new_point.Y, (float)new_point.Z));
                }

                if (new_curve_points.Any())
                {
                    curve.CurvePoints = new_curve_points.ToArray();
                    curve.CurveStrength = 1.0f;
                    // For example Create Edge Loop, index 3, gives curve type 2.
                    curve.CurveType = CurveInterpolationTypeSelectedIndex - 1;
                    m_curves.Add(curve);
                }
            }
        }

        /// <summary>
        /// Undoes the dialog's side effects on cancel: selection tracking stops, any running remesh
        /// is cancelled, hidden inputs are shown again, and preview conduits are cleared.
        /// </summary>
        public void DialogCancelled()
        {
            RemoveDocumentEventHandlers();
            // Stop any async threads
            CancelToken.Cancel();
            // Show hidden objects
            HideObjects(false);
            // The progress meter is only shown on Windows, so it is only hidden there.
            if (HostUtils.RunningOnWindows)
                StatusBar.HideProgressMeter();
            ResetDisplayConduits(true);
        }

        /// <summary>
        /// Restores defaults from a new QuadRemeshSettings through the property setters, so each
        /// setter also writes EngineSettings and may trigger a preview.
        /// </summary>
        private void ResetUiValuesClick()
        {
            EngineSettings = new QuadRemeshSettings();
            TargetQuadCount = EngineSettings.TargetQuadCount;
            AdaptiveSize = EngineSettings.AdaptiveSize;
            AdaptiveQuadCount = EngineSettings.AdaptiveQuadCount;
            EnableTargetQuadCount = true;
            EnableTargetEdgeLength = false;
            FaceCount = "0";
            DetectHardEdges = EngineSettings.DetectHardEdges;
            SubDCrease = false;
            ConvertToSubD = false;
            RefitMeshResult = false;
            WeldAngle = 22.5;
            SaveSettings();
            // Clears the command's reset flag, so the next LoadSettings reads the values saved
            // just above instead of resetting again.
            QuadRemeshCmd.Instance.StartUpResetValues = false;
            RaisePropertyChanged(nameof(TargetEdgeLength));
        }

        #endregion

        #region functionality

        /// <summary>
        /// Creates a new quad mesh. This relies on the active Interactive View.
        /// It gets the construction plane of the ActiveView's ActiveViewPort.
        /// </summary>
        /// <param name="ro">Rhino Object to Mesh</param>
        /// <param name="preview">Perform a full mesh operation when false, create a preview object when true</param>
        /// <returns></returns>
        private async Task<Mesh> CreateQuadMesh(RhinoObject ro, bool preview)
        {
            // The guide curves are moved for the remeshing as copies, so that they stay where they are when it fails
            var guide_curves = m_nurbs_curves;
            // The try body replaces m_nurbs_curves with transformed copies; the finally block puts
            // the original list back, so the user's curves stay in world place on success,
            // failure, cancellation or exception.
            try
            {
                // Prepared up front but added to m_display_conduits only in preview mode.
                var dc = new QuadRemeshPreviewDisplayConduit
                {
                    Id = ro.Id
                };

                Mesh quad_mesh = null;

                if (Document == null)
                {
                    return null;
                }

                if (m_display_conduits == null)
                {
                    m_display_conduits = new List<QuadRemeshPreviewDisplayConduit>();
                }
                // A remesh is needed when settings changed since the last snapshot or this object
                // has no conduit yet; otherwise the conduit's mesh is reused. PreviewClick
                // snapshots the settings and clears the conduits first, so in preview it always
                // takes the remesh branch.
                var found_conduit = m_display_conduits.Any(c => c.Id == ro.Id);
                var preview_is_dirty = IsPreviewDirty();

                if (preview_is_dirty || !found_conduit)
                {
                    if (preview_is_dirty)
                    {
                        // Stale conduits built with other settings are discarded; no redraw is
                        // requested here.
                        ResetDisplayConduits(false);
                    }

                    // We need to create the mesh from the selected object
                    var input_mesh = CreateMeshObject(ro, out var faceStarts);
                    // Transform the guide curves and mesh object to construction plane
                    var xform = Transform.PlaneToPlane(Document.Views.ActiveView.ActiveViewport.ConstructionPlane(), Plane.WorldXY);

                    input_mesh.Transform(xform);
                    // Fresh NURBS copies of the original curves receive the same transforms as the
                    // mesh, keeping guide curves and mesh aligned.
                    m_nurbs_curves = guide_curves.Select(c => c.ToNurbsCurve()).ToList();
                    TransformGuideCurves(xform);

                    // center the mesh before remeshing
                    var mesh_bounding_box = input_mesh.GetBoundingBox(true);
                    if (mesh_bounding_box.IsValid)
                    {
                        // Moves the bounding-box center to the origin: a center at (10,5,0) gives
                        // a translation of (-10,-5,0), applied to the curves as well.
                        var translationVector3D = Point3d.Subtract(Point3d.Origin, mesh_bounding_box.Center);
                        input_mesh.Translate(translationVector3D);
                        TranslateGuideCurves(translationVector3D);
                    }

                    // The progress meter is only shown on Windows.
                    if (HostUtils.RunningOnWindows)
                        StatusBar.ShowProgressMeter(0, 100, "Creating Quad Mesh", true, true);

                    // Progress<int> runs its callback on the synchronization context captured when
                    // it is created, here the calling thread, so the status bar is updated from
                    // there.
                    var progressReporter = new Progress<int>(percent =>
                    {
                        // Update the progress bar
                        if (HostUtils.RunningOnWindows)
                            StatusBar.UpdateProgressMeter(percent, true);
                    });

                    var getter = new GetCancel();
                    // The engine path samples the curves into m_curves first; the RhinoCommon path
                    // below passes m_nurbs_curves directly.
                    if (!m_use_rhinocommon_remeshing)
                    {
                        ConstructGuideCurves();
                        var q = new QuadRemeshEngine();
                        var quad_remesh = q.QuadRemeshMesh(input_mesh, faceStarts, EngineSettings, m_curves.ToArray(), progressReporter, CancelToken);
                        var r = getter.Wait(quad_remesh, Document);
                        // Hide the progress bar
                        if (HostUtils.RunningOnWindows)
                            StatusBar.HideProgressMeter();
                        if (r != Result.Success)
                        {
                            return null;
                        }
                        quad_mesh = quad_remesh.Result;
                    }
                    else
                    {
                        // GetParameters needs the input mesh's area when edge-length mode converts
                        // the target length into a quad count.
                        var rhino_common_remeshing_params = GetParameters(ref input_mesh);

                        var quad_remesh = input_mesh.QuadRemeshAsync(faceStarts, rhino_common_remeshing_params, m_nurbs_curves, progressReporter, CancelToken.Token);
                        var r = getter.Wait(quad_remesh, Document);

                        // Hide the progress bar
                        if(HostUtils.RunningOnWindows)
                            StatusBar.HideProgressMeter();
                        if (r != Result.Success)
                        {
                            return null;
                        }
                        quad_mesh = quad_remesh.Result;
                    }
                    // A cancellation can arrive after the task itself finished, so the token is
                    // checked again before the result is used.
                    if (CancelToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    if (quad_mesh == null)
                    {
                        RhinoApp.WriteLine(Localization.LocalizeString("Quad Remesh failed to create a mesh.", 60));
                        return null;
                    }

                    // A first invalid result gets a repair attempt by culling unused vertices,
                    // merging identical ones and recomputing face normals; only a result still
                    // invalid after that is rejected.
                    if (!quad_mesh.IsValid)
                    {
                        quad_mesh.Vertices.CullUnused();
                        quad_mesh.Vertices.CombineIdentical(true, true);
                        quad_mesh.FaceNormals.ComputeFaceNormals();
                        if (!quad_mesh.IsValid)
                        {
                            RhinoApp.WriteLine(Localization.LocalizeString("A valid quad mesh could not be created from these settings", 61));
                            return null;
                        }
                    }

                    // we need to transform the resultmesh and inputmesh to original location
                    // These are inversions of the xforms above. The inputMesh and resultMesh were
                    // transformed to a world-like location for the remeshing, so we return them to
                    // the current construction plane because that is where
                    // the user initally applied the command. We also restore the mesh to it's original location.
                    if (mesh_bounding_box.IsValid)
                    {
                        // Undoes the forward steps in reverse order: the translation back by the
                        // saved center first, then the inverse of the construction plane
                        // transform. Both meshes move, since the input serves as the refitting
                        // target.
                        var translation_v3d = Point3d.Subtract(mesh_bounding_box.Center, Point3d.Origin);
                        quad_mesh.Translate(translation_v3d);
                        input_mesh.Translate(translation_v3d);
                        if (xform.TryGetInverse(out var inverted_xform))
                        {
                            input_mesh.Transform(inverted_xform);
                            quad_mesh.Transform(inverted_xform);
                        }
                    }

                    // Vertex normals are computed for the final shading of the result.
                    if (quad_mesh.IsValid)
                    {
                        quad_mesh.Normals.ComputeNormals();
                    }

                    // SolidOrientation returns -1 for a closed mesh whose normals point inward, so
                    // those faces and normals are flipped outward.
                    if (quad_mesh.SolidOrientation() == -1)
                    {
                        quad_mesh.Flip(true, true, true);
                    }

                    // Refit the mesh back to the input mesh when it is not a dramatic change in the volume.
                    // This is done to mimic an OSNAP or Project operation.
                    if (RefitMeshResult)
                    {
                        // MeshRefitting only snaps vertices when the result's bounding-box volume
                        // is within 0.1 percent of the input's.
                        MeshRefitting(quad_mesh, input_mesh);
                    }

                    // In preview mode the result is kept in the conduit along with the face count,
                    // edge length and an optional SubD, and null is returned because the caller
                    // only needs the conduit.
                    if (preview)
                    {
                        FaceCount = quad_mesh.Faces.Count.ToString();
                        GetAverageEdgeLength(quad_mesh);
                        dc.DisplayMesh = quad_mesh;
                        if (ConvertToSubD)
                        {
                            var creation_options = GetSubDCreationOptions();
                            
                            RhinoApp.SetCommandPrompt(Localization.LocalizeString("Creating SubD preview object", 62));
                            // The SubD is built from a duplicate, so the displayed mesh stays
                            // unchanged.
                            var result_subD = SubD.CreateFromMesh(quad_mesh.DuplicateMesh(), creation_options);
                            if (result_subD != null)
                            {
                                dc.DrawSubD = true;
                                dc.DisplaySubD = result_subD;
                            }
                            else
                            {
                                dc.DrawSubD = false;
                            }
                        }
                        else
                        {
                            dc.DrawSubD = false;
                        }

                        dc.Id = ro.Id;
                        dc.Enabled = true;
                        m_display_conduits?.Add(dc);
                        return null;
                    }
                }
                else if (m_display_conduits.Any())
                {

                    // Reuse path: settings are unchanged and this object already has a conduit, so
                    // its preview mesh becomes the result.
                    var first_conduit = m_display_conduits.First(c => c.Id == ro.Id);
                    if (first_conduit.DisplayMesh != null)
                    {
                        quad_mesh = first_conduit.DisplayMesh;
                    }
                }

                // Outside preview, the SubD output is added to the document here and null is
                // returned, so ApplyButtonClick's non-preview loop adds nothing more for this
                // object.
                if (ConvertToSubD)
                {
                    var attributes = ro.Attributes;
                    // Same current-layer rule for reference-model objects as in ApplyButtonClick.
                    if (ro.ReferenceModelSerialNumber != 0)
                    {
                        attributes.LayerIndex = Document.Layers.CurrentLayerIndex;
                    }
                    // check if we have a valid SubD
                    if (m_display_conduits.Any())
                    {
                        // We have a valid SubD, we want to add it to document it.
                        var conduit = m_display_conduits.First(c => c.Id == ro.Id);
                        // Reuses this object's preview SubD; MakeSubDMesh converts quad_mesh
                        // itself when that SubD is null.
                        MakeSubDMesh(quad_mesh, attributes, conduit.DisplaySubD);
                    }
                    else
                    {
                        // We have a mesh that will be converted to a SubD.
                        MakeSubDMesh(quad_mesh, attributes, null);
                    }
                    return null;
                }
                return quad_mesh;
            }
            catch (Exception ex)
            {
                // Any exception is reported with its message and turned into a null result; the
                // finally block still restores the guide curves.
                RhinoApp.WriteLine(Localization.LocalizeString("Quad Remesh failed to create a mesh.", 60) + " " + ex.Message);
                return null;
            }
            finally
            {
                m_nurbs_curves = guide_curves;
            }

        }
        /// <summary>
        /// Translates EngineSettings and the UI flags into RhinoCommon's QuadRemeshParameters; the
        /// guide-curve influence is the drop-down index minus one.
        /// </summary>
        private QuadRemeshParameters GetParameters(ref Mesh inputMesh)
        {
            var remesh_params = new QuadRemeshParameters
            {
                TargetQuadCount = EngineSettings.TargetQuadCount,
                AdaptiveQuadCount = EngineSettings.AdaptiveQuadCount,
                AdaptiveSize = EngineSettings.AdaptiveSize,
                DetectHardEdges = EngineSettings.DetectHardEdges,
                PreserveMeshArrayEdgesMode = EngineSettings.UseBrepFacesMode,
                GuideCurveInfluence = CurveInterpolationTypeSelectedIndex - 1
            };

            // Each of the eight flag combinations maps to the matching axes: X and Z on gives X |
            // Z, none on gives None.
            if (!SymmetryX && !SymmetryY && !SymmetryZ)
            {
                remesh_params.SymmetryAxis = QuadRemeshSymmetryAxis.None;
            }
            else if (SymmetryX && !SymmetryY && !SymmetryZ)
            {
                remesh_params.SymmetryAxis = QuadRemeshSymmetryAxis.X;
            }
            else if (!SymmetryX && SymmetryY && !SymmetryZ)
            {
                remesh_params.SymmetryAxis = QuadRemeshSymmetryAxis.Y;
            }
            else if (!SymmetryX && !SymmetryY && SymmetryZ)
            {
                remesh_params.SymmetryAxis = QuadRemeshSymmetryAxis.Z;
            }
            else if (SymmetryX && SymmetryY && !SymmetryZ)
            {
                remesh_params.SymmetryAxis = QuadRemeshSymmetryAxis.X | QuadRemeshSymmetryAxis.Y;
            }
            else if (SymmetryX && !SymmetryY && SymmetryZ)
            {
                remesh_params.SymmetryAxis = QuadRemeshSymmetryAxis.X | QuadRemeshSymmetryAxis.Z;
            }
            else if (!SymmetryX && SymmetryY && SymmetryZ)
            {
                remesh_params.SymmetryAxis = QuadRemeshSymmetryAxis.Y | QuadRemeshSymmetryAxis.Z;
            }
            else if (SymmetryY && SymmetryX && SymmetryZ)
            {
                remesh_params.SymmetryAxis = QuadRemeshSymmetryAxis.X | QuadRemeshSymmetryAxis.Y | QuadRemeshSymmetryAxis.Z;
            }

            // Edge-length mode turns the target length into a quad count of area divided by length
            // squared: an area of 100 with length 0.5 gives 100 / 0.25 = 400 quads. Adaptive
            // sizing is switched off so the quads stay near that size.
            if (EngineSettings.UseTargetEdgeLength)
            {
                var faceAmp = AreaMassProperties.Compute(inputMesh);
                var targetElementArea = EngineSettings.TargetEdgeLength * EngineSettings.TargetEdgeLength;
                remesh_params.TargetQuadCount = Convert.ToInt32(Math.Round(faceAmp.Area / targetElementArea, 0));
                remesh_params.AdaptiveSize = 0;
                remesh_params.AdaptiveQuadCount = false;
            }
            return remesh_params;
        }

        /// <summary>
        /// Shows or hides the preview conduits without discarding them; a null list is replaced
        /// with an empty one and the method returns without a redraw.
        /// </summary>
        public void ToggleDisplayConduit(bool conduitActive, bool updateViews)
        {
            if (m_display_conduits == null)
            {
                m_display_conduits = new List<QuadRemeshPreviewDisplayConduit>();
                return;
            }
            foreach (var dc in m_display_conduits)
            {
                dc.Enabled = conduitActive;
            }

            if (updateViews)
            {
                Document?.Views.Redraw();
            }

            RhinoApp.CommandPrompt = "";
        }
        /// <summary>
        /// Discards all preview conduits; each is turned off before the list is cleared, so no
        /// dropped conduit is left enabled. A null list is replaced with an empty one and the
        /// method returns.
        /// </summary>
        public void ResetDisplayConduits(bool updateViews)
        {
            if (m_display_conduits == null)
            {
                m_display_conduits = new List<QuadRemeshPreviewDisplayConduit>();
                return;
            }
            foreach (var dc in m_display_conduits)
            {
                dc.Enabled = false;
            }
            m_display_conduits.Clear();

            if (updateViews)
            {
                Document?.Views.Redraw();
            }

            RhinoApp.CommandPrompt = "";
        }
        /// <summary>
        /// A helper function for CreateQuadMesh, which fetches a mesh (was submesh) of the proper subtype
        /// </summary>
        /// <param name="ro"></param>
        /// <param name="singleFaceBlocks"></param>
        /// <returns></returns>
        private Mesh CreateMeshObject(RhinoObject ro, out List<int> singleFaceBlocks)
        {
            // Builds one mesh by appending the per-type meshes. When UseBrepFacesMode is nonzero,
            // singleFaceBlocks records the face index where each appended part ends: parts of 10
            // and 6 faces give {0, 10, 16}. With mode 0 it stays null.
            var mesh = new Mesh();
            singleFaceBlocks = null;
            var meshes = Array.Empty<Mesh>();
            switch (ro.ObjectType)
            {
                case ObjectType.SubD:
                    if (!(ro.Geometry is SubD subD))
                    {
                        return null;
                    }
                    // A SubD is meshed at density 3.
                    var sub_d_mesh = Mesh.CreateFromSubD(subD, 3);
                    meshes = new[] { sub_d_mesh };
                    break;
                case ObjectType.Extrusion:
                    if (ro is ExtrusionObject extrusion)
                    {
                        // An extrusion is turned into a temporary brep that is disposed right
                        // after meshing.
                        using (var brep = extrusion.ExtrusionGeometry.ToBrep())
                        {
                            meshes = Mesh.CreateFromBrep(brep, MeshingParameters.QualityRenderMesh);
                        }
                    }
                    break;
                default:
                    // Any other type gets render meshes created with quality parameters and then
                    // read back; a type without render meshes leaves nothing to append.
                    ro.CreateMeshes(MeshType.Render, MeshingParameters.QualityRenderMesh, false);
                    meshes = ro.GetMeshes(MeshType.Render);
                    break;
            }

            // check if the input is a solid brep and store invbool flag in variable
            var inputBrepSolid = false;
            // Only brep objects are checked for solidity; other types never trigger the healing
            // step below.
            if (ro.ObjectType == ObjectType.Brep)
            {
                if (ro.Geometry is Brep b)
                {
                    inputBrepSolid = b.IsSolid;
                }
            }

            foreach (var m in meshes)
            {
                mesh.Append(m);
                // make sure we turn off spans if the prefserve mesh setting is false
                if (EngineSettings.UseBrepFacesMode != 0)
                {
                    if (singleFaceBlocks == null)
                    {
                        singleFaceBlocks = new List<int>() { 0 };
                    }

                    singleFaceBlocks?.Add(mesh.Faces.Count);

                }
            }
            // if solid brep and open mesh, heal mesh up
            if (inputBrepSolid && !mesh.IsClosed)
            {
                // The healing distance is 100 times the model tolerance: a tolerance of 0.01 gives
                // 1.0.
                var healingDistance = this.Document.ModelAbsoluteTolerance * 100;
                mesh.HealNakedEdges(healingDistance);
            }

            return mesh;
        }

        #endregion
        #region Compute

        /// <summary>
        /// Snaps the remeshed vertices onto the input surface, but only when the two bounding boxes
        /// have nearly the same volume.
        /// </summary>
        private void MeshRefitting(Mesh outputMesh, Mesh inputMesh)
        {
            if (outputMesh == null || !outputMesh.IsValid)
            {
                return;
            }
            if (outputMesh.Vertices.Count == 0)
            {
                return;
            }

            var vi = inputMesh.GetBoundingBox(true);
            var vo = outputMesh.GetBoundingBox(true);

            var inputInitialVolume = vi.Volume;
            // Percent change in bounding-box volume: an input box of 1000 and a result of 1000.5
            // give 0.05 and pass, a result of 1002 gives 0.2 and skips the refit. A zero input
            // volume gives infinity, which skips, or NaN when both are zero, which passes both
            // tests.
            var resultDiff = (vo.Volume - inputInitialVolume) / Math.Abs(inputInitialVolume) * 100;

            if (resultDiff > 0.1 || resultDiff < -0.1)
            {
                return;
            }

            // Threshold distance / sphere sampling is used because projecting to a plane doesn't seem to work.
            var threshold_distance = vi.Diagonal.Length * 0.01;
            for (var i = 0; i < outputMesh.Vertices.Count; i++)
            {
                var quad_mesh_vertex_point = outputMesh.Vertices[i];
                if (inputMesh.ClosestPoint(new Point3d(quad_mesh_vertex_point), out var closest_point, threshold_distance) >= 0)
                {
                    outputMesh.Vertices.SetVertex(i, closest_point);
                }
            }
        }

        /// <summary>
        /// Adds a SubD for one object: the preview SubD when there is one, otherwise a new SubD
        /// converted from outputMesh with the shared creation options.
        /// </summary>
        private void MakeSubDMesh(Mesh outputMesh, ObjectAttributes attributes, SubD previewSubD)
        {
            // if we have not reset the sub d result yet, but want to make a subdmesh
            if(previewSubD != null)
            {
                // if the preview SubD is invalid, don't attempt to add
                if (!previewSubD.IsValid)
                {
                    RhinoApp.WriteLine(Localization.LocalizeString("QuadRemesh failed to create a valid SubD.", 63));
                    return; 
                }
                // if the preview SubD is valid, we can add the pre-made subD
                else
                {
                    // Without a document the id is null and nothing is recorded in SubDGuids.
                    var subd_guid = Document?.Objects.AddSubD(previewSubD, attributes);
                    if (subd_guid.HasValue)
                    {
                        SubDGuids.Add(subd_guid.Value);
                    }
                        
                    RhinoApp.WriteLine(string.Format(Localization.LocalizeString("Created 1 re-meshed SubD object with {0} faces and {1} vertices", 64), previewSubD.Faces.Count, previewSubD?.Vertices.Count));
                    return; 
                }
            }
            if (!outputMesh.IsValid)
            {
                RhinoApp.WriteLine(Localization.LocalizeString("QuadRemesh failed to create a valid mesh.", 65));
                return;
            }

            var creation_options = GetSubDCreationOptions();

            // The converted SubD is disposed after it has been added to the document.
            using (var result_subD = SubD.CreateFromMesh(outputMesh.DuplicateMesh(), creation_options))
            {
                // Check if valid input
                if (!result_subD.IsValid)
                {
                    RhinoApp.WriteLine(Localization.LocalizeString("QuadRemesh failed to create a valid SubD.", 66));
                    return;
                }

                var subd_guid = Document?.Objects.AddSubD(result_subD, attributes);
                RhinoApp.WriteLine(string.Format(Localization.LocalizeString("Created 1 re-meshed SubD object with {0} faces and {1} vertices", 67), result_subD.Faces.Count, result_subD?.Vertices.Count));

                if (subd_guid.HasValue)
                {
                    SubDGuids.Add(subd_guid.Value);
                }
            }
        }
        #endregion

        public bool InterpolateSubD
        {
            get => m_interpolate_sub_d;
            set
            {
                SetProperty(value, ref m_interpolate_sub_d);
                UpdateSubDOption();
            }
        }
        /// <summary>
        /// Averages the lengths of all topology edges, rounds to the display precision and appends
        /// the unit name: edges of 1.0, 1.2 and 1.4 give 1.2. A null or invalid mesh leaves "0",
        /// which later makes ApplyButtonClick compute it again.
        /// </summary>
        private void GetAverageEdgeLength(Mesh mesh)
        {
            m_average_edge_length = "0";
            if (mesh == null)
            {
                return;
            }
            if (!mesh.IsValid)
            {
                return;
            }
            var topEdges = mesh.TopologyEdges;
            var edgeLengths = new List<double>();
            for (var j = 0; j < topEdges.Count; j++)
            {
                var line = topEdges.EdgeLine(j);
                edgeLengths.Add(line.Length);
            }

            var final_avg_edge_length = Math.Round(edgeLengths.Average(), this.ModelDistanceDisplayPrecision);

            // InvariantCulture always writes a period as the decimal separator, whatever the
            // user's locale.
            var avgEdgeLengthAsString = final_avg_edge_length.ToString(CultureInfo.InvariantCulture);
            m_average_edge_length = avgEdgeLengthAsString + " " + Localization.UnitSystemName(Document.ModelUnitSystem, false, true, true);
            RaisePropertyChanged(nameof(AverageEdgeLength));
        }

        /// <summary>
        /// Collects the currently selected objects in the document
        /// and updates the selection related properties.
        /// </summary>
        /// <returns></returns>
        private void FindSelectedObjects()
        {
            // Enumerates the selected active objects of normal state, including lights and
            // phantoms.
            var settings = new ObjectEnumeratorSettings
            {
                SelectedObjectsFilter = true,
                ActiveObjects = true,
                NormalObjects = true,
                IncludeLights = true,
                IncludePhantoms = true
            };

            var doc = Document;
            if (doc == null)
            { return; }

            // Replaces SelectedObjects with a new list and updates the count and dependent UI
            // notices.
            SelectedObjects = new List<RhinoObject>(doc.Objects.GetObjectList(settings));
            SelectedObjectCount = SelectedObjects.Count;
            RaisePropertyChanged(nameof(SelectedObjectCount));
            RaisePropertyChanged(nameof(SelectedObjectText));
            RaisePropertyChanged(nameof(EnableBrepFacesDropDown));
        }

        /// <summary>
        /// Fills the guide curves from objects chosen elsewhere, with the same NURBS conversion and
        /// validity filter as GetGuideCurves but without a pick.
        /// </summary>
        public void SetSelectedGuideCurves(List<RhinoObject> rhinoObjects)
        {
            m_nurbs_curves = new List<NurbsCurve>();
            foreach (var curve_ref in rhinoObjects)
            {
                if (curve_ref.Geometry is Curve c)
                {
                    var nurbs_curve = c.ToNurbsCurve();

                    if (nurbs_curve.IsValid)
                        m_nurbs_curves.Add(nurbs_curve);
                }
            }

            CurveTypeControlsEnabled = true;
            CurveInterpolationTypeSelectedIndex = 1;
        }

        /// <summary>
        /// Sets the inputs directly from the caller's list instead of reading the document
        /// selection.
        /// </summary>
        public void SetSelectedObjects(List<RhinoObject> rhinoObjects)
        {
            SelectedObjects = rhinoObjects;
            SelectedObjectCount = SelectedObjects.Count;
            RaisePropertyChanged(nameof(SelectedObjectCount));
            RaisePropertyChanged(nameof(SelectedObjectText));
            RaisePropertyChanged(nameof(EnableBrepFacesDropDown));
        }

        /// <summary>
        /// Gets the document (may be null)
        /// </summary>
        RhinoDoc Document
        {
            // Resolved on every access, so a closed document comes back as null rather than as a
            // stale reference.
            get
            {
                return RhinoDoc.FromRuntimeSerialNumber(DocumentRuntimeSerialNumber);
            }
        }

        #region Persistent Settings

        public bool DetectHardEdges
        {
            get => m_detect_hard_edges;
            set
            {
                SetProperty(value, ref m_detect_hard_edges);
                EngineSettings.DetectHardEdges = m_detect_hard_edges;
                PreviewClick();
            }
        }
        /// <summary>
        /// Rebuilds or hides the SubD previews from the meshes already in the conduits, which is
        /// cheaper than a full remesh; it does nothing unless Preview is on and conduits exist.
        /// </summary>
        private void UpdateSubDOption()
        {
            var no_mesh = false;

            // We're not in Preview mode, no need to calculate SubD
            // or re-create Sub-Ds...
            if (!Preview)
            {
                return; 
            }

            if (m_display_conduits == null || !m_display_conduits.Any())
            {
                return; 
            }

            foreach (var dc in m_display_conduits)
            {
                // With ConvertToSubD off this only stops drawing the SubD and leaves the mesh
                // preview in place.
                dc.DrawSubD = ConvertToSubD;
                if (dc.DrawSubD)
                {
                    if (dc.DisplayMesh != null)
                    {
                        var creation_options = GetSubDCreationOptions();

                        RhinoApp.SetCommandPrompt(Localization.LocalizeString("Creating SubD preview object", 68));

                        var display_sub_d = SubD.CreateFromMesh(dc.DisplayMesh.DuplicateMesh(), creation_options);
                        if (display_sub_d != null)
                        {
                            dc.DisplaySubD = display_sub_d;
                        }
                        else
                        {
                            dc.DrawSubD = false;
                        }
                    }
                    else
                    {
                        // A conduit without a mesh stops the loop and forces a full preview run
                        // below.
                        no_mesh = true;
                        break;
                    }
                    RhinoApp.CommandPrompt = m_select_remesh_options;
                }
            }
            if (no_mesh)
            {
                PreviewClick();
            }
            Document.Views.Redraw();
        }

        /// <summary>
        /// Copies the current values into new settings objects, so the snapshot keeps its values
        /// when EngineSettings changes later.
        /// </summary>
        private QuadRemeshPreviewSettings GetPreviewSettings()
        {
            var preview_settings = new QuadRemeshPreviewSettings
            {
                CreaseSubD = SubDCrease,
                CreateSubD = ConvertToSubD,
                RefitMesh = RefitMeshResult,
                CurveInterpType = CurveInterpolationTypeSelectedIndex,
                WeldAngle = WeldAngle
            };
            var quad_mesh_settings = new QuadRemeshSettings
            {
                DetectHardEdges = EngineSettings.DetectHardEdges,
                AdaptiveQuadCount = EngineSettings.AdaptiveQuadCount,
                AdaptiveSize = EngineSettings.AdaptiveSize,
                SymmetryAxis = EngineSettings.SymmetryAxis,
                TargetQuadCount = EngineSettings.TargetQuadCount,
                UseBrepFacesMode = EngineSettings.UseBrepFacesMode,
                UseIndexedNormals = EngineSettings.UseIndexedNormals,
                TargetEdgeLength = EngineSettings.TargetEdgeLength
            };
            preview_settings.RemesherSettings = quad_mesh_settings;
            return preview_settings;
        }

        /// <summary>
        /// Field-by-field comparison with the last snapshot; doubles count as changed on any
        /// difference. SubDCreaseCorners and InterpolateSubD are not in the snapshot, since their
        /// setters only rebuild SubDs through UpdateSubDOption.
        /// </summary>
        private bool IsPreviewDirty()
        {
            if (m_preview_settings == null)
            {
                return true;
            }

            var current = GetPreviewSettings();
            if (current.CreaseSubD != m_preview_settings.CreaseSubD)
            {
                return true;
            }

            if (current.CreateSubD != m_preview_settings.CreateSubD)
            {
                return true;
            }

            if (current.RefitMesh != m_preview_settings.RefitMesh)
            {
                return true;
            }

            if (current.CurveInterpType != m_preview_settings.CurveInterpType)
            {
                return true;
            }
            if (Math.Abs(current.WeldAngle - m_preview_settings.WeldAngle) > 0)
            {
                return true;
            }
            var x = current.RemesherSettings;
            var y = m_preview_settings.RemesherSettings;

            if (Math.Abs(x.TargetEdgeLength - y.TargetEdgeLength) > 0)
            {
                return true;
            }
            if (x.DetectHardEdges != y.DetectHardEdges)
            {
                return true;
            }
            if (x.AdaptiveQuadCount != y.AdaptiveQuadCount)
            {
                return true;
            }
            if (x.UseIndexedNormals != y.UseIndexedNormals)
            {
                return true;
            }
            if (x.SymmetryAxis != y.SymmetryAxis)
            {
                return true;
            }
            if (Math.Abs(x.AdaptiveSize - y.AdaptiveSize) > 0)
            {
                return true;
            }
            if (x.TargetQuadCount != y.TargetQuadCount)
            {
                return true;
            }
            return x.UseBrepFacesMode != y.UseBrepFacesMode;
        }

        //this is where preview is doing a remesh. 
        public void PreviewClick()
        {
            // Previews only run while the Preview toggle is on.
            if (!Preview)
            {
                return;
            }
            // if we are currently in process, return
            if (m_generating_preview)
            {
                // A setter called during a run would otherwise start a nested run.
                return;
            }

            FaceCount = "0";
            AverageEdgeLength = "0";
            RaisePropertyChanged(nameof(FaceCount));

            m_generating_preview = true;
            // Store current settings for comparison next time
            m_preview_settings = GetPreviewSettings();

            CancelToken = new CancellationTokenSource();
            RhinoApp.EscapeKeyPressed += RhinoApp_EscapeKeyPressed;

            // Every conduit is cleared, so CreateQuadMesh finds none and remeshes each selected
            // object.
            ResetDisplayConduits(true);

            for (var i = 0; i < SelectedObjects.Count; i++)
            {
                var getter = new GetCancel();
                getter.SetCommandPrompt(string.Format(Localization.LocalizeString("Creating quad mesh {0} of {1} <Press ESC to cancel>", 69), i + 1, SelectedObjects.Count));
                var async_task = CreateQuadMesh(SelectedObjects[i], true);

                // A wait that does not succeed, for example on Escape, ends the loop and skips the
                // remaining objects.
                if (getter.Wait(async_task, Document) != Result.Success)
                {
                    break;
                }

            }
            RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
            RaisePropertyChanged(nameof(FaceCount));
            RhinoApp.CommandPrompt = m_select_remesh_options;

            // After a cancellation the remaining conduits are hidden and their Id cleared, so they
            // no longer match any input object in later conduit lookups.
            if (CancelToken.IsCancellationRequested)
            {
                foreach (var c in m_display_conduits)
                {
                    c.Enabled = false;
                    c.Id = Guid.Empty;
                }
            }
            Document?.Views.Redraw();
            // Releases the guard only after the whole run, including the redraw.
            m_generating_preview = false;
        }

        /// <summary>
        /// Redrawing is switched off while each object is hidden or shown, and the views are
        /// redrawn once at the end.
        /// </summary>
        public void HideObjects(bool hide)
        {
            if (Document == null)
            {
                return;
            }

            Document.Views.RedrawEnabled = false;
            if (hide)
            {
                foreach (var ro in SelectedObjects)
                {
                    Document.Objects.Hide(ro, true);
                }
            }
            else
            {
                foreach (var ro in SelectedObjects)
                {
                    Document.Objects.Show(ro, true);
                }
            }

            Document.Views.RedrawEnabled = true;
            Document.Views.Redraw();
        }
        /// <summary>
        /// Assigning a store loads it at once, which applies every saved value through the property
        /// setters.
        /// </summary>
        public PersistentSettings PersistentSettings
        {
            get
            {
                return m_settings;
            }
            set
            {
                SetProperty(value, ref m_settings);
                LoadSettings();
            }
        }
        /// <summary>
        /// Writes each value under its own key; the keys match those that LoadSettings reads.
        /// </summary>
        private void SaveSettings()
        {
            var s = PersistentSettings;
            s.SetInteger("QRE_TargetQuadCount", EngineSettings.TargetQuadCount);
            s.SetDouble("QRE_AdaptiveSize", EngineSettings.AdaptiveSize);
            s.SetBool("QRE_AdaptiveQuadCount", EngineSettings.AdaptiveQuadCount);

            s.SetBool("QRE_DetectHardEdges", DetectHardEdges);

            s.SetBool("QRE_UseIndexedNormals", EngineSettings.UseIndexedNormals);
            s.SetInteger("QRE_UseBrepFacesMode", EngineSettings.UseBrepFacesMode);
            s.SetString("QRE_SymmetryAxis", EngineSettings.SymmetryAxis);
            s.SetDouble("QRE_TargetEdgeLength", EngineSettings.TargetEdgeLength);
            s.SetInteger("QRE_SymmetrySelectedIndex", SymmetrySelectedIndex);
            s.SetBool("QRE_ConvertToSubd", ConvertToSubD);
            s.SetBool("QRE_RefitMeshResult", RefitMeshResult);
            s.SetBool("QRE_SubDCrease", SubDCrease);
            s.SetBool("QRE_CreaseCorners", SubDCreaseCorners);
            s.SetBool("QRE_InterpolateSubD", InterpolateSubD);
            s.SetDouble("QRE_WeldAngle", WeldAngle);

            s.SetBool("QRE_EnableTargetQuadCount", EnableTargetQuadCount);
            s.SetBool("QRE_EnableTargetEdgeLength", EnableTargetEdgeLength);

            s.SetBool("QRE_X", SymmetryX);
            s.SetBool("QRE_Y", SymmetryY);
            s.SetBool("QRE_Z", SymmetryZ);
        }
        /// <summary>
        /// Either resets to defaults when the command asks for it, or applies saved values through
        /// the setters; while Preview is off, the PreviewClick calls inside those setters return at
        /// once.
        /// </summary>
        private void LoadSettings()
        {
            if (QuadRemeshCmd.Instance.StartUpResetValues)
            {
                ResetUiValuesClick();
                return;
            }

            var s = PersistentSettings;
            TargetQuadCount = s.GetInteger("QRE_TargetQuadCount", 2000);
            AdaptiveSize = s.GetDouble("QRE_AdaptiveSize", 50);
            EngineSettings.AdaptiveSize = AdaptiveSize;
            AdaptiveQuadCount = s.GetBool("QRE_AdaptiveQuadCount", true);
            EngineSettings.AdaptiveQuadCount = AdaptiveQuadCount;

            DetectHardEdges = s.GetBool("QRE_DetectHardEdges", true);

            EngineSettings.UseIndexedNormals = s.GetBool("QRE_UseIndexedNormals", false);

            EngineSettings.UseBrepFacesMode = s.GetInteger("QRE_UseBrepFacesMode", 0);
            EngineSettings.SymmetryAxis = s.GetString("QRE_SymmetryAxis", string.Empty);
            EngineSettings.TargetEdgeLength = s.GetDouble("QRE_TargetEdgeLength", 0);
            // Clamped to the model tolerance only if edge-length mode is already active in
            // EngineSettings at this point; the stored default of 0 is kept otherwise.
            TargetEdgeLength = EngineSettings.TargetEdgeLength;
            RaisePropertyChanged(nameof(TargetEdgeLength));

            SymmetrySelectedIndex= s.GetInteger("QRE_SymmetrySelectedIndex", 0);
            ConvertToSubD = s.GetBool("QRE_ConvertToSubd", false);
            RefitMeshResult = s.GetBool("QRE_RefitMeshResult", false);
            SubDCrease = s.GetBool("QRE_SubDCrease", false);

            SubDCreaseCorners = s.GetBool("QRE_CreaseCorners", false);
            InterpolateSubD = s.GetBool("QRE_InterpolateSubD", false);
            WeldAngle = s.GetDouble("QRE_WeldAngle", 22.5);

            EnableTargetQuadCount = s.GetBool("QRE_EnableTargetQuadCount", true);
            EnableTargetEdgeLength = s.GetBool("QRE_EnableTargetEdgeLength", false);

            // Keeps one sizing mode on: if both saved flags are false, target quad count is turned
            // on.
            if (!EnableTargetEdgeLength && !EnableTargetQuadCount)
            {
                EnableTargetQuadCount = true;
            }
            // Each setter rebuilds the axis string from all three flags in X, Y, Z order, so the
            // final SymmetryAxis comes from these flags and overrides the values set above from
            // the stored string and index.
            SymmetryY = s.GetBool("QRE_Y", false);
            SymmetryX = s.GetBool("QRE_X", false);
            SymmetryZ = s.GetBool("QRE_Z", false);

        }
        #endregion
    }
}
