/*
 * Builds an Eto command dialog whose controls are each bound to one QuadRemesherViewModel, used as
 * the dialog's DataContext, so user edits flow into the view model and its properties drive the
 * controls' values and enabled or visible state. The constructor creates the view model, then
 * stacks three sections: sizing and guide options, option checkboxes, and preview statistics. A
 * few controls also call the view model directly, refreshing the preview on drop-down changes or
 * picking guide curves through a pick button. On closing, a non-success result is routed to the
 * view model's cancel path, while success switches the display conduit off and clears
 * HideDocObjects.
 */
using System;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.UI.Controls;
using Rhino.UI.Forms;
using Keys = Eto.Forms.Keys;

namespace QuadRemesh.UI
{
  public class QuadRemeshDialogUi : CommandDialog
  {
    /// <summary>
    /// Same instance as DataContext, kept public so the calling command can read the chosen
    /// settings after the dialog closes.
    /// </summary>
    public readonly QuadRemesherViewModel Vm;

    public QuadRemeshDialogUi(Rhino.RhinoDoc doc, Rhino.PersistentSettings settings)
    {
      // DataContext is assigned before Content is built, so every control created in
      // CreateMainTable inherits this view model and its BindDataContext calls resolve against it.
      DataContext = Vm = new QuadRemesherViewModel(doc)
      {
        PersistentSettings = settings
      };

      Content = CreateMainTable();

      // Any Result other than Success, such as closing the window, counts as a cancel and returns
      // early; only an accepted dialog turns the conduit off and resets HideDocObjects.
      Closing += (sender, args) =>
      {
        if (Result != Result.Success)
        {
          Vm?.DialogCancelled();
          return;
        }

        Vm?.ToggleDisplayConduit(false, true);
        if (Vm != null)
          Vm.HideDocObjects = false;
      };
    }

    /// <summary>
    /// Stacks the three sections vertically, with a separator line between each pair.
    /// </summary>
    private TableLayout CreateMainTable()
    {
      var table = new TableLayout {Padding = new Padding(10)};
      table.Rows.Add(new TableRow(new TableCell(WideControlTable())));
      table.Rows.Add(new LabelSeparator());
      table.Rows.Add(new TableRow(new TableCell(CheckBoxControlTable())));
      table.Rows.Add(new LabelSeparator());
      table.Rows.Add(new TableRow(new TableCell(PreviewInfoTable())));
      return table;
    }

    private TableLayout WideControlTable()
    {
      // The edge-length radio button below is created with this one as its controller, putting
      // both in one group, so checking either unchecks the other and the two Enable flags in the
      // view model flip together.
      var targetQuadCount = new RadioButton {Text = Localization.LocalizeString("Target Quad Count:", 23)}
        .BindDataContext((RadioButton c) => c.Checked, (QuadRemesherViewModel m) => m.EnableTargetQuadCount);

      var targetEdgeLength = new RadioButton(targetQuadCount)
        {
          Text = Localization.LocalizeString("Target Edge Length:", 24)
        }
        .BindDataContext((RadioButton c) => c.Checked, (QuadRemesherViewModel m) => m.EnableTargetEdgeLength);

      // Enabled only in edge-length mode; its lower bound follows the view model's MinEdgeLength
      // instead of a fixed constant, and MaxValue is left open.
      var nsTargetEdgeLength = new NumericUpDownWithUnitParsing(true)
        {
          Increment = 0.01, MaxValue = double.MaxValue, MaximumDecimalPlaces = 8,
          WantReturn = true, ValueUpdateMode = NumericUpDownWithUnitParsingUpdateMode.Immediately
        }
        .BindDataContext((NumericUpDownWithUnitParsing c) => c.MinValue, (QuadRemesherViewModel m) => m.MinEdgeLength)
        .BindDataContext((NumericUpDownWithUnitParsing c) => c.Value, (QuadRemesherViewModel m) => m.TargetEdgeLength)
        .BindDataContext((NumericUpDownWithUnitParsing c) => c.Enabled, (QuadRemesherViewModel m) => m.EnableTargetEdgeLength);

      // Pressing G sets the step to one unit of the value's last decimal place. Example: value
      // 0.125 formats as "0.125", three digits follow the dot, so Increment becomes 10^-3 = 0.001;
      // value 5 has no dot, giving Increment 1. InvariantCulture keeps '.' as the separator
      // whatever the user's locale.
      nsTargetEdgeLength.KeyDown += (sender, args) =>
      {
        if (args.Key != Keys.G)
          return;

        string str = nsTargetEdgeLength.Value.ToString(CultureInfo.InvariantCulture);
        int strLength = str.Contains('.') ? str.Split('.')[1].Length : 0;

        nsTargetEdgeLength.Increment = Math.Pow(10, -strLength);
      };

      // Quad count is kept at 1 or more and is editable only in quad-count mode.
      var userTargetQuadCount = new NumericUpDownWithUnitParsing(true)
        {
          MinValue = 1, WantReturn = true, ValueUpdateMode = NumericUpDownWithUnitParsingUpdateMode.Immediately
        }
        .BindDataContext((NumericUpDownWithUnitParsing c) => c.Value, (QuadRemesherViewModel m) => m.TargetQuadCount)
        .BindDataContext((NumericUpDownWithUnitParsing c) => c.Enabled,
          (QuadRemesherViewModel m) => m.EnableTargetQuadCount);

      // Range 0 to 100 matches the percent label; like the adaptive checkbox below, it is enabled
      // by EnableTargetQuadCount, so both adaptive options apply only to quad-count mode.
      var nsAdaptiveSize = new NumericUpDownWithUnitParsing(true)
        {
          MinValue = 0, MaxValue = 100, WantReturn = true,
          ValueUpdateMode = NumericUpDownWithUnitParsingUpdateMode.Immediately
        }
        .BindDataContext((NumericUpDownWithUnitParsing c) => c.Value, (QuadRemesherViewModel m) => m.AdaptiveSize)
        .BindDataContext((NumericUpDownWithUnitParsing c) => c.Enabled,
          (QuadRemesherViewModel m) => m.EnableTargetQuadCount);

      var checkBoxAdaptiveQuadCount = new CheckBox()
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.AdaptiveQuadCount)
        .BindDataContext((CheckBox c) => c.Enabled, (QuadRemesherViewModel m) => m.EnableTargetQuadCount);

      // SelectedIndex is bound straight to EngineSettings.UseBrepFacesMode, so the order of
      // BrepFaceOptions must match the mode numbers: item n selects mode n.
      var dropDownSurfaceEdges = new DropDown()
      {
      }.BindDataContext((DropDown c) => c.DataStore, (QuadRemesherViewModel m) => m.BrepFaceOptions)
        .BindDataContext((DropDown c) => c.SelectedIndex, (QuadRemesherViewModel m) => m.EngineSettings.UseBrepFacesMode)
        .BindDataContext((DropDown c) => c.Enabled, (QuadRemesherViewModel m) => m.EnableBrepFacesDropDown);
      // Besides the binding, a selection change asks the view model for a new preview right away;
      // Vm is used here without the null check the Closing handler has.
      dropDownSurfaceEdges.SelectedIndexChanged += (sender, args) => { Vm.PreviewClick(); };

      var buttonSelectCurves = new Button {Text = Localization.LocalizeString("Select Curves", 25)};
      // Runs GetGuideCurves through Rhino's PushPickButton so the user can pick curves in the
      // viewport while the dialog steps aside.
      buttonSelectCurves.Click += (sender, e) =>
      {
        this.PushPickButton(delegate
        {
          Vm?.GetGuideCurves();
        });
      };

      // Enabled by CurveTypeControlsEnabled; as with the surface-edge drop-down, a change also
      // triggers PreviewClick.
      var dropDownCurveType = new DropDown { }
        .BindDataContext((DropDown c) => c.DataStore, (QuadRemesherViewModel m) => m.CurveTypeList)
        .BindDataContext((DropDown c) => c.SelectedIndex,
          (QuadRemesherViewModel m) => m.CurveInterpolationTypeSelectedIndex)
        .BindDataContext((DropDown c) => c.Enabled, (QuadRemesherViewModel m) => m.CurveTypeControlsEnabled);

      dropDownCurveType.SelectedIndexChanged += (sender, args) => { Vm.PreviewClick(); };

      // The three symmetry checkboxes have no Enabled binding, so they stay usable in every mode.
      var checkBoxSymmetryX = new CheckBox {Text = Localization.LocalizeString("X", 26)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.SymmetryX);

      var checkBoxSymmetryY = new CheckBox {Text = Localization.LocalizeString("Y", 27)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.SymmetryY);

      var checkBoxSymmetryZ = new CheckBox {Text = Localization.LocalizeString("Z", 28)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.SymmetryZ);

      TableLayout layout = new TableLayout()
      {
        Padding = new Padding(
          10, 4, 4, 4),
        Spacing = new Size(8, 8),
      };

      // Vertically centers every Label in this table against the taller controls beside it.
      layout.Styles.Add<Label>(null, l => { l.VerticalAlignment = VerticalAlignment.Center; });
      layout.Rows.Add(new TableRow(
        new TableCell(targetEdgeLength, false),
        new TableCell(nsTargetEdgeLength, false)));

      layout.Rows.Add(new TableRow(
        new TableCell(targetQuadCount, false),
        new TableCell(userTargetQuadCount, false)));

      layout.Rows.Add(new TableRow(
        new TableCell(new Label {Text = Localization.LocalizeString("Adaptive Size %:", 29)}, false),
        new TableCell(nsAdaptiveSize,
          false)));

      layout.Rows.Add(new TableRow(
        new TableCell(new Label {Text = Localization.LocalizeString("Adaptive Quad Count:", 30)}, false),
        new TableCell(checkBoxAdaptiveQuadCount,
          false)));

      // Nested table that lines up X, Y and Z in one row; the trailing empty cell is the only one
      // not marked as non-scaling.
      TableLayout layoutSym = new TableLayout()
      {
        Spacing = new Size(8, 8),
      };

      layoutSym.Rows.Add(new TableRow(
        checkBoxSymmetryX,
        checkBoxSymmetryY,
        checkBoxSymmetryZ,
        new TableCell(null, false)));

      // Three-cell spacer row whose last cell scales, taking extra width so the label and control
      // columns keep their natural size.
      layout.Rows.Add(new TableRow(
        new TableCell(null, false),
        new TableCell(null, false),
        new TableCell(null, true)));

      layout.Rows.Add(new TableRow(
        new TableCell(new Label {Text = Localization.LocalizeString("Use Surface Edges:", 31)}, false),
        new TableCell(dropDownSurfaceEdges,
          false)));

      layout.Rows.Add(new TableRow(
        new TableCell(new Label {Text = Localization.LocalizeString("Symmetry Axis:", 32)},
          false),
        new TableCell(
          layoutSym, false)));

      layout.Rows.Add(new TableRow(
        new TableCell(new Label {Text = Localization.LocalizeString("Guide Curves:", 33)},
          false),
        new TableCell(
          buttonSelectCurves,
          false)));

      layout.Rows.Add(new TableRow(
        new TableCell(new Label {Text = Localization.LocalizeString("Curve Influence:", 34)},
          false),
        new TableCell(
          dropDownCurveType,
          false)));

      return layout;
    }

    /// <summary>
    /// Lays out the option checkboxes in two columns: SubD-related options on the left, preview and
    /// input-object options on the right.
    /// </summary>
    private TableLayout CheckBoxControlTable()
    {
      var checkBoxHardEdges = new CheckBox {Text = Localization.LocalizeString("Detect Hard Edges", 35)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.DetectHardEdges);

      var checkBoxSubD = new CheckBox {Text = Localization.LocalizeString("Convert to SubD", 36)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.ConvertToSubD);

      // Interpolate SubD, SubD Creases and SubD Corners are enabled only while ConvertToSubD is
      // true.
      var checkBoxInterpolateSubD = new CheckBox {Text = Localization.LocalizeString("Interpolate SubD", 37)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.InterpolateSubD)
        .BindDataContext((CheckBox c) => c.Enabled, (QuadRemesherViewModel m) => m.ConvertToSubD);

      // Preview is bound per platform: on Windows the control-to-model update is applied after a
      // 0.1 second delay, on macOS it is immediate, and on any other platform the checkbox gets no
      // binding.
      var checkBoxPreview = new CheckBox {Text = Localization.LocalizeString("Preview", 38), };
      if (Eto.EtoEnvironment.Platform.IsWindows)
        checkBoxPreview.BindDataContext(Binding.Property((CheckBox c) => (bool)c.Checked).AfterDelay(0.1, true),
          Binding.Property((QuadRemesherViewModel m) => m.Preview));
      else if (Eto.EtoEnvironment.Platform.IsMac)
        checkBoxPreview.BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.Preview);

      // Hiding inputs can be toggled only while Preview is on.
      var checkBoxHideObjects = new CheckBox {Text = Localization.LocalizeString("Hide Input Objects", 39)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.HideDocObjects)
        .BindDataContext((CheckBox c) => c.Enabled, (QuadRemesherViewModel m) => m.Preview); 

      var checkBoxDeleteObjects = new CheckBox {Text = Localization.LocalizeString("Delete Input Objects", 20)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.DeleteInputObjects);

      var checkBoxSubDCreases = new CheckBox {Text = Localization.LocalizeString("SubD Creases", 40)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.SubDCrease)
        .BindDataContext((CheckBox c) => c.Enabled, (QuadRemesherViewModel m) => m.ConvertToSubD);

      var checkBoxSubDCorners = new CheckBox {Text = Localization.LocalizeString("SubD Corners", 41)}
        .BindDataContext((CheckBox c) => c.Checked, (QuadRemesherViewModel m) => m.SubDCreaseCorners)
        .BindDataContext((CheckBox c) => c.Enabled, (QuadRemesherViewModel m) => m.ConvertToSubD);

      TableLayout layout = new TableLayout()
      {
        Padding = new Padding(
          10, 4, 4, 4),
        Spacing = new Size(8, 8),
      };

      layout.Styles.Add<Label>(null, l => { l.VerticalAlignment = VerticalAlignment.Center; });
      // Each row pairs a left-column option (fixed width) with a right-column option whose cell
      // scales.
      layout.Rows.Add(new TableRow(new TableCell(checkBoxHardEdges, false), new TableCell(checkBoxPreview, true)));
      layout.Rows.Add(new TableRow(new TableCell(checkBoxSubD, false), new TableCell(checkBoxHideObjects, true)));
      layout.Rows.Add(new TableRow(new TableCell(checkBoxSubDCreases, false), new TableCell(checkBoxDeleteObjects, true)));
      layout.Rows.Add(new TableRow(new TableCell(checkBoxSubDCorners, false), new TableCell(null, true)));
      layout.Rows.Add(new TableRow(new TableCell(checkBoxInterpolateSubD, false), new TableCell(null, true)));

      return layout;
    }

    /// <summary>
    /// The face count and average edge labels show the view model's text and are visible only while
    /// Preview is on, so their initial "0" texts are replaced once bindings apply.
    /// </summary>
    private TableLayout PreviewInfoTable()
    {
      var faceCountLabel = new Label {Text = "Face count: 0"}
        .BindDataContext((Label c) => c.Text, (QuadRemesherViewModel m) => m.FaceCount)
        .BindDataContext((Label c) => c.Visible, (QuadRemesherViewModel m) => m.Preview);

      var averageEdgeLength = new Label {Text = "Average Edge: 0"}
        .BindDataContext((Label c) => c.Text, (QuadRemesherViewModel m) => m.AverageEdgeLength)
        .BindDataContext((Label c) => c.Visible, (QuadRemesherViewModel m) => m.Preview);

      var layoutInfo = new TableLayout
      {
        Padding = new Padding(10, 4, 4, 0),
        Spacing = new Size(6, 6),
      };

      layoutInfo.Rows.Add(new TableRow(new TableCell(averageEdgeLength, true)));
      layoutInfo.Rows.Add(new TableRow(new TableCell(faceCountLabel)));

      var layout = new TableLayout();
      layout.Rows.Add(new TableRow(new TableCell(layoutInfo, true)));

      // Both blank labels are bound to the inverse of Preview, so they show exactly when the two
      // statistics labels are hidden.
      var drawModeLabel = new Label {Text = " "}
        .BindDataContext((Label c) => c.Visible, (QuadRemesherViewModel m) => !m.Preview);

      var macWarningLabel = new Label {Text = " "}
        .BindDataContext((Label c) => c.Visible, (QuadRemesherViewModel m) => !m.Preview);

      layout.Rows.Add(new TableRow(new TableCell(drawModeLabel)));
      layout.Rows.Add(new TableRow(new TableCell(macWarningLabel)));

      return layout;
    }
  }
}
