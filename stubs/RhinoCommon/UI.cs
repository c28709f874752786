// Stand-in for the Rhino host's UI helpers (RhinoCommon's Rhino.UI, Rhino.UI.Forms, Rhino.UI.Controls and
// Rhino.Runtime): English text, the view model base, and the command dialog on the text-mode Eto stand-in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Forms;
using Rhino.Commands;

namespace Rhino.UI
{
    // Gives the English text back
    public static class Localization
    {
        public static string LocalizeString(string english, int contextId) => english;

        public static string LocalizeCommandOptionValue(string english, int contextId) => english;

        public static string LocalizeCommandOptionName(string english, int contextId) => english;

        public static string UnitSystemName(UnitSystem units, bool capitalize, bool singular, bool abbreviate)
        {
            // The unit system argument is ignored in this stub, so every name is a form of
            // millimeters. RhinoCommon names the unit it is given.
            var name = abbreviate ? "mm" : singular ? "millimeter" : "millimeters";
            return capitalize ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        }
    }

    public static class LOC
    {
        public static string COMMANDNAME(string english) => english;
    }

    public static class RhinoEtoApp
    {
        public static Window MainWindow { get; } = new Window();
    }

    // The progress meter shows nothing here
    public static class StatusBar
    {
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;

        public static int UpdateProgressMeter(int position, bool absolute) => 1;

        public static void HideProgressMeter()
        {
        }
    }

    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int ModelDistanceDisplayPrecision => RhinoDoc.ActiveDoc.ModelDistanceDisplayPrecision;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Raises PropertyChanged only when the value changes
        protected bool SetProperty<T>(T value, ref T field, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(value, field))
            {
                return false;
            }
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}

namespace Rhino.UI.Forms
{
    public class CommandDialog : Dialog<Result>
    {
        // Shows the dialog on the command line and returns its result
        public Result ShowSemiModal(RhinoDoc doc, Window parent)
        {
            // The document and parent window are ignored in this stub, and the dialog runs as text
            // rather than as a window.
            return ShowText(Result.Success, Result.Cancel);
        }

        // Runs the pick, then the dialog goes on
        public void PushPickButton(Action pick)
        {
            pick();
        }
    }
}

namespace Rhino.UI.Controls
{
    public enum NumericUpDownWithUnitParsingUpdateMode
    {
        Immediately
    }

    public class NumericUpDownWithUnitParsing : NumericStepper
    {
        public NumericUpDownWithUnitParsing(bool allowUnitParsing)
        {
        }

        public bool WantReturn { get; set; }

        public NumericUpDownWithUnitParsingUpdateMode ValueUpdateMode { get; set; }
    }

    public class LabelSeparator : Label
    {
        public LabelSeparator()
        {
            Text = new string('-', 40);
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningOnWindows => OperatingSystem.IsWindows();
    }
}
