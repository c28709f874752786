using System;
using System.Linq;
using System.Text.RegularExpressions;
using QuadRemesh.UI;
using QuadRemeshHost;
using Rhino.Geometry;
using Xunit;

namespace QuadRemesh.Tests
{
    // QuadRemesh: the options dialog, answered on the command line. Its controls are numbered as printed:
    // 4 is Target Quad Count, 14 Preview, 16 Hide Input Objects.
    public class InteractiveTests
    {
        [Fact]
        public void OkAppliesTheDialogsOptions()
        {
            var doc = Program.Open(new[] { Host.Box() });
            // Types 300 into control 4, then presses OK.
            var output = Host.Run(doc, "QuadRemesh", "4 300\nOK\n");

            // The printout still shows the default of 2000, from before the edit.
            Assert.Contains("3: (o) Target Quad Count:   4: [2000]", output);
            // At least 300 but below the default 2000, which shows the typed count was used.
            Assert.InRange(((Mesh)doc.Objects.Last().Geometry).Faces.Count, 300, 1999);
            Assert.Contains("Created 1 re-meshed object", output);
            // The input stays, and exactly one object is added.
            Assert.Equal(2, doc.Objects.Count());
        }

        [Fact]
        public void PreviewThenOkAddsThePreviewedMesh()
        {
            var doc = Program.Open(new[] { Host.Box() });
            // Sets the count, turns Preview on, hides the input, then presses OK.
            var output = Host.Run(doc, "QuadRemesh", "4 300\n14\n16\nOK\n");

            var faces = ((Mesh)doc.Objects.Last().Geometry).Faces.Count;
            Assert.Contains($"Face Count:  {faces}", output);
            // Drawn with the input, then without it once it is hidden
            Assert.Equal(2, Regex.Matches(output, $"Preview: shaded mesh, {faces} faces").Count);
            Assert.Single(Regex.Matches(output, "View: Mesh 1"));
            // Hiding during the preview does not leave the input hidden after OK.
            Assert.False(doc.Objects.First().IsHidden);
            Assert.Equal(2, doc.Objects.Count());
        }

        [Fact]
        public void CancelAddsNothing()
        {
            var doc = Program.Open(new[] { Host.Box() });
            // Preview and hiding were both on, yet Cancel leaves the document as it was.
            Host.Run(doc, "QuadRemesh", "14\n16\nCancel\n");

            Assert.Single(doc.Objects);
            Assert.False(doc.Objects.First().IsHidden);
        }

        [Fact]
        public void TheViewModelsRules()
        {
            var doc = Program.Open(new[] { Host.Box() });
            // The view model starts from the command's settings.
            var vm = new QuadRemesherViewModel(doc) { PersistentSettings = new QuadRemeshCmd().Settings };
            vm.SetSelectedObjects(doc.Objects.ToList());

            // Unchecking Target Quad Count uses the edge length, no shorter than the document's tolerance
            vm.EnableTargetQuadCount = false;
            Assert.True(vm.EngineSettings.UseTargetEdgeLength);
            vm.TargetEdgeLength = 0.0001;
            Assert.Equal(doc.ModelAbsoluteTolerance, vm.TargetEdgeLength);
            vm.EnableTargetQuadCount = true;
            Assert.False(vm.EngineSettings.UseTargetEdgeLength);

            vm.SymmetryX = true;
            vm.SymmetryZ = true;
            // Both axes are kept together, in X-to-Z order.
            Assert.Equal("XZ", vm.EngineSettings.SymmetryAxis);

            // A preview shown again is remeshed again when an option changed in between
            vm.TargetQuadCount = 300;
            vm.Preview = true;
            var first = vm.FaceCount;
            // Turning the preview off first means the count change happens while no preview is
            // shown.
            vm.Preview = false;
            vm.TargetQuadCount = 1000;
            vm.Preview = true;
            Assert.NotEqual(first, vm.FaceCount);

            // Refitting moves a vertex onto the input only where the input is near
            vm.Preview = false;
            vm.RefitMeshResult = true;
            // Adds the result to the document without a preview.
            vm.ApplyButtonClick();
            var box = ((Mesh)doc.Objects.Last().Geometry).GetBoundingBox(true);
            Assert.Equal(new[] { 0.0, 0, 0, 10, 10, 10 }, new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z }.Select(v => Math.Round(v, 3)));
            vm.DialogCancelled();
        }
    }
}
