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
        go.GetMultiple(1, 0);

      if (go.Result() != GetResult.Object)
      {
        return Result.Cancel;
      }

      // show dialog
      var dialog = new QuadRemeshDialogUi(doc, Settings);
      dialog.Title = Localization.LocalizeString("Quad Remesh Detailed Options", 3);
      dialog.Vm?.SetSelectedObjects(go.Objects().Select(c => c.Object()).ToList());
      if (validGuides.Any())
      {
        var selObj = objects?.Where(c=>c.ObjectType == ObjectType.Curve)
        .ToList();
        dialog.Vm?.SetSelectedGuideCurves(selObj);
      }
      var res = dialog.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
      if (res != Result.Success)
      {
        dialog.Vm?.DialogCancelled();
        return Result.Cancel;
      }
      dialog.Vm?.ApplyButtonClick();
      return Result.Success;
    }

    private Result ScriptedMode(RhinoDoc doc)
    {
      var settings = new QuadRemesherViewModel(doc) { PersistentSettings = Settings };
      var freeSettings = settings.EngineSettings;
      if (!settings.EngineSettings.UseTargetEdgeLength) settings.EngineSettings.TargetEdgeLength = 0.0;

      var off = Localization.LocalizeCommandOptionValue("Off",4);
      var on = Localization.LocalizeCommandOptionValue("On",5);

      // Turn on setup for commandline prompt
      var gi_TargetQuadCount = new OptionInteger(freeSettings.TargetQuadCount);
      var gi_AdaptiveSize = new OptionDouble(freeSettings.AdaptiveSize, 1.0, 100.0);
      var gt_AdaptiveQuadCount = new OptionToggle(freeSettings.AdaptiveQuadCount, off, on);
      
      // target edge length off
      var gd_TargetEdgeLength = new OptionDouble(freeSettings.TargetEdgeLength, 0, Double.MaxValue);
      var gt_DetectHardEdges = new OptionToggle(freeSettings.DetectHardEdges, off, on);
      var gt_UseIndexedNormals = new OptionToggle(freeSettings.UseIndexedNormals, off, on);
      var gt_ToSubDNurbs = new OptionToggle(settings.ConvertToSubD, off, on);
      var gt_SubDCrease = new OptionToggle(settings.SubDCrease, off, on);
      var gt_SubDCreaseCorners = new OptionToggle(settings.SubDCreaseCorners, off, on);
      var gt_InterpolateSubD = new OptionToggle(settings.InterpolateSubD, off, on);

      //Surface face handling
      var surface_face_handling = new[] { Localization.LocalizeCommandOptionValue("None",6), Localization.LocalizeCommandOptionValue("Smart",7), Localization.LocalizeCommandOptionValue("Strict",8) };
      int face_option = freeSettings.UseBrepFacesMode;

      // Symmetry toggles start from the current settings
      bool tempX = freeSettings.SymmetryAxis.Contains("X");
      bool tempY = freeSettings.SymmetryAxis.Contains("Y");
      bool tempZ = freeSettings.SymmetryAxis.Contains("Z");

      var gt_tempx_off = new OptionToggle(tempX, off, on);
      var gt_tempy_off = new OptionToggle(tempY, off, on);
      var gt_tempz_off = new OptionToggle(tempZ, off, on);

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


      GetOption go1 = new GetOption();
      go1.SetCommandPrompt(Localization.LocalizeString("Choose re-meshing option",10));

      go1.AddOptionInteger(Localization.LocalizeCommandOptionName("TargetQuadCount",11), ref gi_TargetQuadCount);
      go1.AddOptionDouble(Localization.LocalizeCommandOptionName("AdaptiveSize", 12), ref gi_AdaptiveSize);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("AdaptQuadCount",13), ref gt_AdaptiveQuadCount);

      go1.AddOptionDouble(Localization.LocalizeCommandOptionName("TargetEdgeLength",14), ref gd_TargetEdgeLength);

      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("DetectEdges", 15), ref gt_DetectHardEdges);
      go1.AddOptionList(Localization.LocalizeCommandOptionName("SurfaceFaceMode",16), surface_face_handling, face_option);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("Symmetry_X",17), ref gt_tempx_off);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("Symmetry_Y",18), ref gt_tempy_off);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("Symmetry_Z",19), ref gt_tempz_off);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("ToSubD", 21), ref gt_ToSubDNurbs);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("SubDCreases", 22), ref gt_SubDCrease);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("SubDCorners", 71), ref gt_SubDCreaseCorners);
      go1.AddOptionToggle(Localization.LocalizeCommandOptionName("InterpSubD", 72), ref gt_InterpolateSubD);
      go1.AcceptNothing(true);
      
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
          settings.EngineSettings.UseTargetEdgeLength = gd_TargetEdgeLength.CurrentValue > 0.0;
        }
      }
      
      if (go1.Result() == GetResult.Cancel)
      {
        return Result.Cancel;
      }
      
      // Set settings values
      freeSettings.TargetQuadCount = gi_TargetQuadCount.CurrentValue;
      freeSettings.AdaptiveQuadCount = gt_AdaptiveQuadCount.CurrentValue;
      settings.DetectHardEdges = gt_DetectHardEdges.CurrentValue;
      freeSettings.AdaptiveSize = gi_AdaptiveSize.CurrentValue;
      freeSettings.UseIndexedNormals = gt_UseIndexedNormals.CurrentValue;
      freeSettings.UseBrepFacesMode = face_option;

      settings.SymmetryX = gt_tempx_off.CurrentValue;
      settings.SymmetryY = gt_tempy_off.CurrentValue;
      settings.SymmetryZ = gt_tempz_off.CurrentValue;

      settings.TargetEdgeLength = gd_TargetEdgeLength.CurrentValue;
      settings.EnableTargetQuadCount = settings.TargetEdgeLength == 0;
      settings.EnableTargetEdgeLength = !settings.EnableTargetQuadCount;

      settings.ConvertToSubD = gt_ToSubDNurbs.CurrentValue;
      settings.SubDCrease = gt_SubDCrease.CurrentValue;
      settings.SubDCreaseCorners = gt_SubDCreaseCorners.CurrentValue;
      settings.InterpolateSubD = gt_InterpolateSubD.CurrentValue;


      settings.SetSelectedObjects(go.Objects().Select(c => c.Object()).ToList());

      settings.ApplyButtonClick();


      return Result.Success;
    }
  }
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
