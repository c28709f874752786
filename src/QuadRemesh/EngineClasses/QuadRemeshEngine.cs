/*
 * Runs the quad remesher as an external process on a background task and returns the mesh it
 * produces. A public QuadRemeshMesh overload starts a task that runs QuadRemeshAsync. That method
 * copies and adjusts the settings and has a QuadRemesherFileIo write the settings text file and
 * the binary input mesh to temp files. It then gets an integer code from a native function,
 * launches the engine executable with the settings path and that code, and polls the progress file
 * while it runs. Finally it reads the output mesh back from disk. A missing engine, cancellation
 * or any exception yields null instead of a mesh.
 */
using Rhino.Display;
using Rhino;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Rhino.DocObjects;
using System.IO;
using System.Threading.Tasks;
using Rhino.Geometry;
using System.Diagnostics;

namespace QuadRemesh.EngineClasses
{
    public class QuadRemeshEngine
    {
        /// <summary>
        /// Native call whose integer result is passed to the engine after -k; it receives mesh
        /// counts, the first face's first vertex index and the same quad count and flags that go
        /// into the settings file, while the two file name strings and the axis string are passed
        /// empty here.
        /// </summary>
        [DllImport("rhcommon_c", CallingConvention = CallingConvention.Cdecl)]
        private static extern int RHC_RhCalcQuadRemesherCode(int inputMeshPointCount, int inputMeshFaceCount, int firstVertexIndexOfFirstFace,
            string settingsFileName,
            string inputMeshFileName,
            int targetQuadCount, bool exactQuadCount, bool usePolygonGroups, bool autoDetectHardEdge, bool useIndexedNormals, string symAxisString, int extraInt);

        /// <summary>
        /// Treats the whole mesh as one face group and uses no guide curves. On invalid input it
        /// returns null rather than a Task, so callers must check for null before awaiting.
        /// </summary>
        public Task<Mesh> QuadRemeshMesh(Rhino.Geometry.Mesh inputMesh, QuadRemeshSettings settings, IProgress<int> progress, CancellationTokenSource cts)
        {
            if (inputMesh is null || !inputMesh.IsValid || settings is null || progress is null || cts is null)
            {
                return null;
            }

            // A single boundary defines no group ranges, so WriteExomeshFile writes no group
            // block.
            List<int> singleFaceBlocks = new List<int>() { 0 };

            // Passing cts.Token means a token cancelled before the task starts cancels the task
            // without running the remesh.
            return Task.Run(() =>
            {
                return QuadRemeshAsync(inputMesh, singleFaceBlocks, settings, new QuadRemeshCurve[0], progress, cts);
            }, cts.Token);
        }

        /// <summary>
        /// A null group list is treated like the single-group list {0}; a null or empty guideCurves
        /// array writes no curve blocks.
        /// </summary>
        public Task<Mesh> QuadRemeshMesh(Rhino.Geometry.Mesh inputMesh, List<int> singleFaceBlocks, QuadRemeshSettings settings, QuadRemeshCurve[] guideCurves, IProgress<int> progress, CancellationTokenSource cts)
        {
            if (inputMesh is null || !inputMesh.IsValid || settings is null || progress is null || cts is null)
            {
                return null;
            }
            if(singleFaceBlocks is null)
            {
                singleFaceBlocks = new List<int>() { 0 };
            }

            return Task.Run(() =>
            {
                return QuadRemeshAsync(inputMesh, singleFaceBlocks, settings, guideCurves, progress, cts);
            }, cts.Token);
        }

        /// <summary>
        /// Runs synchronously on the task's thread and blocks while the external engine runs; every
        /// failure path returns null.
        /// </summary>
        private Mesh QuadRemeshAsync(Mesh inputMesh, List<int> inputMeshFaceBlocs, QuadRemeshSettings remeshSettings, QuadRemeshCurve[] guideCurves, IProgress<int> progress, CancellationTokenSource cts)
        {
            try
            {
                if (inputMesh is null || !inputMesh.IsValid || remeshSettings is null || inputMeshFaceBlocs is null || progress is null || cts is null)
                {
                    return null;
                }

                // Works on a copy so the caller's settings object is not changed by the edits
                // below; FreezeBorders is not copied, so the copy keeps its default of 0 in the
                // settings file.
                QuadRemeshSettings remeshSettingsLocal = new QuadRemeshSettings()
                {
                    UseTargetEdgeLength = remeshSettings.UseTargetEdgeLength,
                    TargetEdgeLength = remeshSettings.TargetEdgeLength,
                    AdaptiveQuadCount = remeshSettings.AdaptiveQuadCount,
                    AdaptiveSize = remeshSettings.AdaptiveSize,
                    DetectHardEdges = remeshSettings.DetectHardEdges,
                    SymmetryAxis = remeshSettings.SymmetryAxis,
                    TargetQuadCount = remeshSettings.TargetQuadCount,
                    UseBrepFacesMode = remeshSettings.UseBrepFacesMode,
                    UseIndexedNormals = remeshSettings.UseIndexedNormals
                };

                // Turns an edge length into a quad count from the surface area: area 50 with edge
                // length 0.5 gives 50 / 0.25 = 200 quads. Adaptivity is switched off so the file
                // gets ExactQuadCount=1 and CurvatureAdaptivness=0.
                if (remeshSettingsLocal.UseTargetEdgeLength)
                {
                    Rhino.Geometry.AreaMassProperties amp = Rhino.Geometry.AreaMassProperties.Compute(inputMesh);
                    double area = amp.Area;
                    double target_element_area = remeshSettingsLocal.TargetEdgeLength * remeshSettingsLocal.TargetEdgeLength;
                    // Math.Round rounds halves to even, so 2.5 becomes 2. An edge length of 0
                    // gives infinity, and Convert.ToInt32 then throws an OverflowException, which
                    // the catch below turns into null.
                    double total_count = Math.Round(area / target_element_area, 0);
                    remeshSettingsLocal.TargetQuadCount = Convert.ToInt32(total_count);
                    remeshSettingsLocal.AdaptiveSize = 0.0;
                    remeshSettingsLocal.AdaptiveQuadCount = false;
                }

                QuadRemesherFileIo fio = new QuadRemesherFileIo();
                // Progress is reset to 0 before any file work, so a reused progress bar starts
                // from the beginning.
                progress.Report(0);

                string xQremesherExePath = fio.GetEnginePath();

                // With no engine executable next to the assembly, it returns before any temp file
                // is written.
                if (xQremesherExePath is null)
                {
                    return null;
                }

                // The X and Y labels are exchanged, and so are XZ and YZ, before the value reaches
                // the engine; Z, empty and any other value pass through unchanged.
                if (remeshSettingsLocal.SymmetryAxis == "X")
                {
                    remeshSettingsLocal.SymmetryAxis = "Y";
                }
                else if (remeshSettingsLocal.SymmetryAxis == "Y")
                {
                    remeshSettingsLocal.SymmetryAxis = "X";
                }

                if (remeshSettingsLocal.SymmetryAxis == "XZ")
                {
                    remeshSettingsLocal.SymmetryAxis = "YZ";
                }
                else if (remeshSettingsLocal.SymmetryAxis == "YZ")
                {
                    remeshSettingsLocal.SymmetryAxis = "XZ";
                }

                // Must run before WriteExomeshFile: it deletes a leftover input file, and
                // WriteExomeshFile opens with FileMode.CreateNew, which throws if the file already
                // exists.
                fio.WriteEngineSettings(remeshSettingsLocal);

                // Texture coordinates are not exported, and the empty density array writes no
                // density block for any mesh with vertices.
                fio.WriteExomeshFile(inputMesh, inputMeshFaceBlocs, remeshSettingsLocal.UseIndexedNormals, false, guideCurves, new float[0], fio.TempInputFilePath);

                string processStartAndProtectionArguments = CreateProcessStartAndProtectionArguments(ref fio, ref inputMesh, ref remeshSettingsLocal);

                // Blocks until the process exits, is cancelled, or reports status 2 in the
                // progress file; the mesh result below depends only on the output file.
                int xQuadRemeshError = RunProcess(xQremesherExePath, processStartAndProtectionArguments, fio.TempProgressPath, progress, cts.Token);

                // A cancelled run returns null even if an output file was produced.
                if (cts.IsCancellationRequested)
                {
                    return null;
                }

                // Null when the engine wrote no output file or the file could not be parsed.
                return fio.GetQuadMeshFromDisk();
            }
            catch (Exception ex)
            {
                // Exceptions, including those rethrown by WriteExomeshFile, are printed to the
                // Rhino command line and reported as a null mesh.
                RhinoApp.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Starts the executable through the shell and returns its exit code, or -1 if anything
        /// throws, including a failed start.
        /// </summary>
        private static int RunProcess(string fileName, string args, string tempProgressPath, IProgress<int> progress, CancellationToken cancelToken)
        {
            try
            {
                int exitCode = 0;

                using (Process process = new Process())
                {
                    process.StartInfo.FileName = fileName;
                    process.StartInfo.Arguments = args;

                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.CreateNoWindow = true;

                    if (!process.Start())
                    {
                        throw new InvalidOperationException("Could not start remesh process");
                    }

                    // Polls only when there is a cancellable token or a progress sink; with
                    // neither, it simply waits for the process to exit.
                    if (cancelToken.CanBeCanceled || (progress != null))
                    {
                        // Read progress while we wait
                        while (!process.HasExited)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                try
                                {
                                    // Kill can throw if the process has already exited; that is
                                    // ignored because the loop is left right after.
                                    process.Kill();
                                }
                                catch (Exception)
                                {
                                }

                                break;
                            }

                            // Polls every 100 ms, so cancellation takes effect within about one
                            // interval.
                            System.Threading.Thread.Sleep(100);

                            // Read progress temporary file
                            if ((progress != null) && File.Exists(tempProgressPath))
                            {
                                string[] progressFileLines = null;
                                try
                                {
                                    progressFileLines = File.ReadAllLines(tempProgressPath);
                                }
                                catch
                                {
                                    // The engine may hold the progress file while writing it; this
                                    // poll is skipped, and the loop goes on to the next exit and
                                    // cancel check.
                                    continue;
                                }

                                if (progressFileLines.Length >= 1)
                                {
                                    float xqStatus;
                                    // Only the first line is read, and it holds a status value.
                                    if (float.TryParse(progressFileLines[0], out xqStatus))
                                    {
                                        // Status 2 ends polling without waiting for the process to
                                        // exit.
                                        if (xqStatus == 2)
                                        {
                                            // Stop
                                            break;
                                        }
                                        else if (xqStatus >= 0)
                                        {
                                            // Status is a fraction: 0.37 reports 37, and the cast
                                            // truncates, so 0.999 reports 99.
                                            int percentage = (int)(xqStatus * 100.0f);
                                            progress.Report(percentage);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        process.WaitForExit();
                    }

                    // If the loop was left by cancellation or status 2 before the process ended,
                    // reading ExitCode throws, and the catch below returns -1.
                    exitCode = process.ExitCode;
                }
                return exitCode;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds the argument string, -s followed by the quoted settings path and -k followed by
        /// the native code; with a null mesh the code stays 0. The flags passed here match what
        /// WriteEngineSettings writes: any non-zero faces mode means polygon groups, and exact
        /// count is the inverse of AdaptiveQuadCount.
        /// </summary>
        private string CreateProcessStartAndProtectionArguments(ref QuadRemesherFileIo qrfio, ref Rhino.Geometry.Mesh inputMesh, ref QuadRemeshSettings remeshSettings)
        {
            int xQuadRemeshCode = 0;
            if (inputMesh is not null)
            {
                int vertCount = inputMesh.Vertices.Count;
                int faceCount = inputMesh.Faces.Count;

                int indexOfFirstVertexOfFirstFace = 0;
                if (faceCount > 0)
                {
                    // Only face 0's first vertex index is used, and 0 stands in when the mesh has
                    // no faces.
                    indexOfFirstVertexOfFirstFace = inputMesh.Faces[0].A;
                }
                bool usePolygonGroups = remeshSettings.UseBrepFacesMode != 0;
                int extraInt = 0;

                xQuadRemeshCode = RHC_RhCalcQuadRemesherCode(vertCount, faceCount, indexOfFirstVertexOfFirstFace,
                    "", 
                    "",
                    remeshSettings.TargetQuadCount, !remeshSettings.AdaptiveQuadCount, usePolygonGroups, remeshSettings.DetectHardEdges, remeshSettings.UseIndexedNormals, "", extraInt);
            }

            string args = "-s \"" + qrfio.SettingsFilePath + "\"" + " -k " + xQuadRemeshCode;
            return args;
        }
    }
}
