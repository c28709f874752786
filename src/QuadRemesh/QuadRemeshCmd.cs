/*
 * Defines a command that quad-remeshes selected breps, polysurfaces, meshes and SubDs, plus the
 * plug-in class that hosts it. RunCommand sends interactive runs to a semi-modal options dialog
 * and scripted runs to a command-line option loop. Both paths first deselect any curves in the
 * current selection and then prompt for the objects to remesh. Each path gives a view model the
 * shared persistent Settings and the picked objects, then ends by calling ApplyButtonClick on it.
 * Each class stores its instance in a static Instance property that its constructor sets.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.DocObjects;
using QuadRemesh.UI;
using QuadRemesh.EngineClasses;

namespace QuadRemesh
{
  public class QuadRemeshCmd : Command
  {
    public QuadRemeshCmd()
    {
      Instance = this;
      // Resets options to defaults, initial settings are ignored
      StartUpResetValues = true;
    }

    ///<summary>The only instance of the QuadRemesh command.</summary>
    public static QuadRemeshCmd Instance
    {
      get; private set;
    }

    public bool StartUpResetValues { get; set; }

    public override string EnglishName
    {
      get { return LOC.COMMANDNAME("QuadRemesh"); }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // interactive or scripted (default is interactive)
      if (mode != RunMode.Scripted)
      {
        return InteractiveMode(doc);
      }

      return ScriptedMode(doc);
    }

    /// <summary>
    /// Selected curves are remembered as guide curves and then deselected before the object prompt
    /// runs.
    /// </summary>
    private Result InteractiveMode(RhinoDoc doc)
    {
      // Keep selected curves as guides and deselect them
      var objects = doc.Objects.GetSelectedObjects(false, false).ToArray();
      var validGuides = objects
        .Where(c=>c.ObjectType == ObjectType.Curve)
        .Select(c => c.Id)
        .ToList();
      doc.Objects.Select(validGuides, false);
      doc.Views.Redraw();
        var go = new GetObject();
        go.SetCommandPrompt(Localization.LocalizeString("Select objects to quad mesh",2));
        go.GeometryFilter = ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.Mesh | ObjectType.SubD;
        go.EnablePressEnterWhenDonePrompt(true);
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        // GetMultiple(1, 0) requires at least one object and sets no upper limit; Enter ends
        // picking.
        go.GetMultiple(1, 0);

      // Any other outcome, such as Esc, returns Cancel before the dialog is built.
      if (go.Result() != GetResult.Object)
      {
        return Result.Cancel;
      }

      // show dialog
      var dialog = new QuadRemeshDialogUi(doc, Settings);
      dialog.Title = Localization.LocalizeString("Quad Remesh Detailed Options", 3);
      // Vm is used null-conditionally, so with no view model these calls do nothing, yet an
      // accepted dialog still returns Success.
      dialog.Vm?.SetSelectedObjects(go.Objects().Select(c => c.Object()).ToList());
      // The guides passed on are RhinoObjects re-filtered from the objects array captured before
      // deselection, not the Id list.
      if (validGuides.Any())
      {
        var selObj = objects?.Where(c=>c.ObjectType == ObjectType.Curve)
        .ToList();
        dialog.Vm?.SetSelectedGuideCurves(selObj);
      }
      // The call blocks until the dialog closes, and only Result.Success counts as accepted.
      var res = dialog.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
      if (res != Result.Success)
      {
        // The view model is told about the dismissal, and nothing is applied.
        dialog.Vm?.DialogCancelled();
        return Result.Cancel;
      }
      // Applying happens after the dialog has closed, using whatever the view model holds at that
      // point.
      dialog.Vm?.ApplyButtonClick();
      return Result.Success;
    }

    /// <summary>
    /// Uses the same selection flow as interactive mode, but the options come from a GetOption loop
    /// and are copied into a new view model that shares the persistent Settings.
    /// </summary>
    private Result ScriptedMode(RhinoDoc doc)
    {
      var viewModel = new QuadRemesherViewModel(doc) { PersistentSettings = Settings };
      var engineSettings = viewModel.EngineSettings;
      // When edge-length mode is off, the length is zeroed so the option starts at 0, which later
      // selects quad-count mode.
      if (!viewModel.EngineSettings.UseTargetEdgeLength) viewModel.EngineSettings.TargetEdgeLength = 0.0;

      var off = Localization.LocalizeCommandOptionValue("Off",4);
      var on = Localization.LocalizeCommandOptionValue("On",5);

      // Turn on setup for commandline prompt
      var gi_TargetQuadCount = new OptionInteger(engineSettings.TargetQuadCount);
      // The option prompt enforces the limits 1.0 and 100.0 on typed values.
      var gd_AdaptiveSize = new OptionDouble(engineSettings.AdaptiveSize, 1.0, 100.0);
      var gt_AdaptiveQuadCount = new OptionToggle(engineSettings.AdaptiveQuadCount, off, on);
      
      // target edge length off
      var gd_TargetEdgeLength = new OptionDouble(engineSettings.TargetEdgeLength, 0, Double.MaxValue);
      var gt_DetectHardEdges = new OptionToggle(engineSettings.DetectHardEdges, off, on);
      var gt_UseIndexedNormals = new OptionToggle(engineSettings.UseIndexedNormals, off, on);
      var gt_ToSubD = new OptionToggle(viewModel.ConvertToSubD, off, on);
      var gt_SubDCrease = new OptionToggle(viewModel.SubDCrease, off, on);
      var gt_SubDCreaseCorners = new OptionToggle(viewModel.SubDCreaseCorners, off, on);
      var gt_InterpolateSubD = new OptionToggle(viewModel.InterpolateSubD, off, on);

      //Surface face handling
      var surface_face_handling = new[] { Localization.LocalizeCommandOptionValue("None",6), Localization.LocalizeCommandOptionValue("Smart",7), Localization.LocalizeCommandOptionValue("Strict",8) };
      // This is an index into surface_face_handling (0 None, 1 Smart, 2 Strict), tracked in a
      // plain int because list options are not bound by ref.
      int face_option = engineSettings.UseBrepFacesMode;

      // Symmetry toggles start from the current settings
      bool symmetryX = engineSettings.SymmetryAxis.Contains("X");
      bool symmetryY = engineSettings.SymmetryAxis.Contains("Y");
      bool symmetryZ = engineSettings.SymmetryAxis.Contains("Z");

      var gt_SymmetryX = new OptionToggle(symmetryX, off, on);
      var gt_SymmetryY = new OptionToggle(symmetryY, off, on);
      var gt_SymmetryZ = new OptionToggle(symmetryZ, off, on);

      // Deselect curves in the current selection
      var objects = doc.Objects.GetSelectedObjects(false, false).ToArray();
      var sel_geom = objects
        .Where(c=>c.ObjectType == ObjectType.Curve)
        .Select(c => c.Id)
        .ToList();
      doc.Objects.Select(sel_geom, false);
      doc.Views.Redraw();

        GetObject go = new GetObject();
        go.SetCommandPrompt(Localization.LocalizeString("Select objects to quad mesh", 2));
        go.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.PolysrfFilter | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.SubD;
        go.EnablePressEnterWhenDonePrompt(true);
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        go.GetMultiple(1, 0);
      
      if (go.Result() != GetResult.Object)
      {
        return Result.Cancel;
      }


      // Option indices follow registration order starting at 1, so TargetEdgeLength is 4 and
      // SurfaceFaceMode is 6; the index checks in the loop below depend on this order.
      GetOption go1 = new GetOption();
      go1.SetCommandPrompt(Localization.LocalizeString("Choose re-meshing option",10));

      go1.AddOptionInteger(Localization.LocalizeCommandOptionName("TargetQuadCount",11), ref gi_TargetQuadCount);
      go1.AddOptionDouble(Localization.LocalizeCommandOptionName("AdaptiveSize", 12), ref gd_AdaptiveSize);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("AdaptQuadCount",13), ref gt_AdaptiveQuadCount);

      go1.AddOptionDouble(Localization.LocalizeCommandOptionName("TargetEdgeLength",14), ref gd_TargetEdgeLength);

      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("DetectEdges", 15), ref gt_DetectHardEdges);
      go1.AddOptionList(Localization.LocalizeCommandOptionName("SurfaceFaceMode",16), surface_face_handling, face_option);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("Symmetry_X",17), ref gt_SymmetryX);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("Symmetry_Y",18), ref gt_SymmetryY);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("Symmetry_Z",19), ref gt_SymmetryZ);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("ToSubD", 21), ref gt_ToSubD);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("SubDCreases", 22), ref gt_SubDCrease);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("SubDCorners", 71), ref gt_SubDCreaseCorners);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("InterpSubD", 72), ref gt_InterpolateSubD);
      // With AcceptNothing, pressing Enter ends the prompt with GetResult.Nothing, which leaves
      // the loop and accepts the current values.
      go1.AcceptNothing(true);
      
      // Each option click re-prompts. Bound toggles, integers and doubles update themselves, so
      // only the list choice and the edge-length flag need handling here.
      while (true)
      {
        go1.Get();
        if (go1.Result() != GetResult.Option)
          break;

        if (go1.OptionIndex() == 6)
        {
          face_option = go1.Option().CurrentListOptionIndex;
        }

        if (go1.OptionIndex() == 4)
        {
          // Entering 2.5 turns the engine's edge-length mode on, and entering 0 turns it off.
          viewModel.EngineSettings.UseTargetEdgeLength = gd_TargetEdgeLength.CurrentValue > 0.0;
        }
      }
      
      // Only Esc cancels; Enter with nothing chosen falls through and applies.
      if (go1.Result() == GetResult.Cancel)
      {
        return Result.Cancel;
      }
      
      // Set settings values
      engineSettings.TargetQuadCount = gi_TargetQuadCount.CurrentValue;
      engineSettings.AdaptiveQuadCount = gt_AdaptiveQuadCount.CurrentValue;
      viewModel.DetectHardEdges = gt_DetectHardEdges.CurrentValue;
      engineSettings.AdaptiveSize = gd_AdaptiveSize.CurrentValue;
      engineSettings.UseIndexedNormals = gt_UseIndexedNormals.CurrentValue;
      engineSettings.UseBrepFacesMode = face_option;

      viewModel.SymmetryX = gt_SymmetryX.CurrentValue;
      viewModel.SymmetryY = gt_SymmetryY.CurrentValue;
      viewModel.SymmetryZ = gt_SymmetryZ.CurrentValue;

      viewModel.TargetEdgeLength = gd_TargetEdgeLength.CurrentValue;
      // Edge length 0 selects quad-count mode and any other value selects edge-length mode; for
      // example, 2.5 makes EnableTargetEdgeLength true and EnableTargetQuadCount false.
      viewModel.EnableTargetQuadCount = viewModel.TargetEdgeLength == 0;
      viewModel.EnableTargetEdgeLength = !viewModel.EnableTargetQuadCount;

      viewModel.ConvertToSubD = gt_ToSubD.CurrentValue;
      viewModel.SubDCrease = gt_SubDCrease.CurrentValue;
      viewModel.SubDCreaseCorners = gt_SubDCreaseCorners.CurrentValue;
      viewModel.InterpolateSubD = gt_InterpolateSubD.CurrentValue;


      // The objects are handed over last, and then ApplyButtonClick remeshes them with the
      // settings above, as the dialog path does.
      viewModel.SetSelectedObjects(go.Objects().Select(c => c.Object()).ToList());

      viewModel.ApplyButtonClick();


      return Result.Success;
    }
  }
  /// <summary>
  /// This is the plug-in object; OnLoad does no setup and always reports success.
  /// </summary>
  public class QuadRemeshPlugIn : Rhino.PlugIns.PlugIn
  {
    public QuadRemeshPlugIn()
    {
      Instance = this;
    }

    ///<summary>Gets the only instance of the QuadRemeshPlugIn plug-in.</summary>
    public static QuadRemeshPlugIn Instance { get; private set; }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      return LoadReturnCode.Success;
    }


  }
}
