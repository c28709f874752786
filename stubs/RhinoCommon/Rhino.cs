// Stand-in for the Rhino host's document, application and settings (RhinoCommon's Rhino namespace).
using System;
using System.Collections.Generic;
using Eto;
using Rhino.DocObjects;

namespace Rhino
{
    public enum UnitSystem
    {
        Millimeters
    }

    // The host creates one document; it is the active one
    public class RhinoDoc
    {
        private static uint m_last_serial_number;
        private uint m_last_undo_record;

        private RhinoDoc()
        {
            RuntimeSerialNumber = ++m_last_serial_number;
            Objects = new ObjectTable();
            Views = new ViewTable(this);
        }

        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;

        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;

        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        public static RhinoDoc ActiveDoc { get; private set; }

        public uint RuntimeSerialNumber { get; }

        /// <summary>
        /// The tolerance, unit system and display precision are fixed in this stub, while a Rhino
        /// document takes them from its settings.
        /// </summary>
        public double ModelAbsoluteTolerance => 0.001;

        public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;

        public int ModelDistanceDisplayPrecision => 3;

        public ObjectTable Objects { get; }

        public ViewTable Views { get; }

        public LayerTable Layers { get; } = new LayerTable();

        public static RhinoDoc Create(string modelTemplateFileName)
        {
            // The template file name is ignored in this stub. Each call makes the new document the
            // active one.
            return ActiveDoc = new RhinoDoc();
        }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            return ActiveDoc?.RuntimeSerialNumber == serialNumber ? ActiveDoc : null;
        }

        // Undo records: serial numbers only
        public uint BeginUndoRecord(string description)
        {
            return ++m_last_undo_record;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            return undoRecordSerialNumber <= m_last_undo_record;
        }

        internal static void RaiseSelection(bool selected)
        {
            (selected ? SelectObjects : DeselectObjects)?.Invoke(null, new RhinoObjectSelectionEventArgs());
        }

        internal static void RaiseDeselectAll()
        {
            DeselectAllObjects?.Invoke(null, new RhinoDeselectAllObjectsEventArgs());
        }
    }

    // The command line: standard output, and standard input read a line at a time
    public static class RhinoApp
    {
        // Raised when the host waits at the Command: prompt, with no command running
        public static event EventHandler Idle;

        // There is no Escape key here: the end of input cancels a get instead
        public static event EventHandler EscapeKeyPressed
        {
            add { }
            remove { }
        }

        public static string CommandPrompt { get; set; }

        public static void SetCommandPrompt(string prompt)
        {
            CommandPrompt = prompt;
        }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        internal static string ReadLine(string prompt, bool idle)
        {
            if (idle)
            {
                Idle?.Invoke(null, EventArgs.Empty);
            }
            return TextConsole.ReadLine(prompt);
        }
    }

    // Kept in memory while the host runs
    public class PersistentSettings
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        internal PersistentSettings()
        {
        }

        public void SetInteger(string key, int value) => m_values[key] = value;

        public void SetDouble(string key, double value) => m_values[key] = value;

        public void SetBool(string key, bool value) => m_values[key] = value;

        public void SetString(string key, string value) => m_values[key] = value;

        public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);

        public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);

        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);

        public string GetString(string key, string defaultValue) => Get(key, defaultValue);

        private T Get<T>(string key, T defaultValue)
        {
            return m_values.TryGetValue(key, out var value) ? (T)value : defaultValue;
        }
    }

    public static class RhinoMath
    {
        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
