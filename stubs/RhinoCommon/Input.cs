// Stand-in for the Rhino host's command line getters (RhinoCommon's Rhino.Input): prompts go to standard
// output and answers are read from standard input a line at a time; the end of input cancels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel,
        Nothing,
        Object,
        Option
    }
}

namespace Rhino.Input.Custom
{
    public class GetObject
    {
        private string m_prompt;
        private bool m_press_enter_when_done;
        private GetResult m_result = GetResult.Cancel;
        private List<ObjRef> m_objects = new List<ObjRef>();

        public ObjectType GeometryFilter { get; set; }

        public bool SubObjectSelect { get; set; }

        public bool GroupSelect { get; set; }

        public void SetCommandPrompt(string prompt) => m_prompt = prompt;

        public void EnablePressEnterWhenDonePrompt(bool enable) => m_press_enter_when_done = enable;

        /// <summary>
        /// This does nothing in this stub, while RhinoCommon's lets the previous selection be
        /// picked again.
        /// </summary>
        public void EnableSelPrevious(bool enable)
        {
        }

        public GetResult Result() => m_result;

        public IEnumerable<ObjRef> Objects() => m_objects;

        // Selected objects that pass the filter are taken at once; otherwise a line of object numbers is read.
        // Picking leaves the selection as it was.
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            // The minimum and maximum counts are ignored in this stub. SubObjectSelect and
            // GroupSelect are ignored too. RhinoCommon's GetMultiple keeps to all of these.
            var table = RhinoDoc.ActiveDoc.Objects;
            var taken = table.GetSelectedObjects(false, false).Where(Accepts).ToList();
            while (taken.Count == 0)
            {
                var line = RhinoApp.ReadLine(m_press_enter_when_done ? m_prompt + ". Press Enter when done" : m_prompt, false);
                if (line == null || line.Trim().Length == 0)
                {
                    return m_result = line == null ? GetResult.Cancel : GetResult.Nothing;
                }
                foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var rhinoObject = uint.TryParse(word, out var number) ? table.Find(number) : null;
                    if (rhinoObject != null && Accepts(rhinoObject))
                    {
                        taken.Add(rhinoObject);
                    }
                    else
                    {
                        RhinoApp.WriteLine($"{word} is not the number of an object to select here");
                    }
                }
            }
            m_objects = taken.Select(o => new ObjRef(o)).ToList();
            return m_result = GetResult.Object;
        }

        // A Brep filter also takes extrusions
        private bool Accepts(RhinoObject rhinoObject)
        {
            var type = rhinoObject.ObjectType == ObjectType.Extrusion ? ObjectType.Extrusion | ObjectType.Brep : rhinoObject.ObjectType;
            return !rhinoObject.IsHidden && (GeometryFilter & type) != 0;
        }
    }

    public class OptionInteger
    {
        public OptionInteger(int initialValue)
        {
            CurrentValue = initialValue;
        }

        public int CurrentValue { get; set; }
    }

    public class OptionDouble
    {
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double CurrentValue { get; set; }

        internal double LowerLimit { get; }

        internal double UpperLimit { get; }
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }

        internal string OffValue { get; }

        internal string OnValue { get; }
    }

    public class CommandLineOption
    {
        internal CommandLineOption(string englishName)
        {
            EnglishName = englishName;
        }

        public int CurrentListOptionIndex { get; internal set; }

        internal string EnglishName { get; }

        internal Func<string> Show { get; set; }

        // Sets the option from the text typed after its name (null when there is none); gives the error, if any
        internal Func<string, string> Set { get; set; }
    }

    public class GetOption
    {
        private string m_prompt;
        private bool m_accept_nothing;
        private GetResult m_result = GetResult.Cancel;
        private int m_option_index;
        private readonly List<CommandLineOption> m_options = new List<CommandLineOption>();

        public void SetCommandPrompt(string prompt) => m_prompt = prompt;

        public void AcceptNothing(bool enable) => m_accept_nothing = enable;

        public GetResult Result() => m_result;

        // Counts from 1, in the order the options were added
        public int OptionIndex() => m_option_index;

        public CommandLineOption Option() => m_options[m_option_index - 1];

        public int AddOptionInteger(string englishName, ref OptionInteger intValue)
        {
            var option = intValue;
            return Add(englishName, () => option.CurrentValue.ToString(CultureInfo.InvariantCulture), text =>
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                {
                    return "An integer is expected";
                }
                option.CurrentValue = value;
                return null;
            });
        }

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
        {
            var option = numberValue;
            return Add(englishName, () => option.CurrentValue.ToString(CultureInfo.InvariantCulture), text =>
            {
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    return "A number is expected";
                }
                if (value < option.LowerLimit || value > option.UpperLimit)
                {
                    return string.Format(CultureInfo.InvariantCulture, "The number must be from {0} to {1}", option.LowerLimit, option.UpperLimit);
                }
                option.CurrentValue = value;
                return null;
            });
        }

        // The name alone flips a toggle
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            var option = toggleValue;
            return Add(englishName, () => option.CurrentValue ? option.OnValue : option.OffValue, text =>
            {
                if (text != null && !text.Equals(option.OnValue, StringComparison.OrdinalIgnoreCase) && !text.Equals(option.OffValue, StringComparison.OrdinalIgnoreCase))
                {
                    return $"{option.OffValue} or {option.OnValue} is expected";
                }
                option.CurrentValue = text == null ? !option.CurrentValue : text.Equals(option.OnValue, StringComparison.OrdinalIgnoreCase);
                return null;
            });
        }

        // A list takes a value's name or its index
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            var values = listValues.ToList();
            var index = Add(englishOptionName, null, null);
            var option = m_options[index - 1];
            option.CurrentListOptionIndex = listCurrentIndex;
            option.Show = () => values[option.CurrentListOptionIndex];
            option.Set = text =>
            {
                var picked = values.FindIndex(v => v.Equals(text, StringComparison.OrdinalIgnoreCase));
                if (picked < 0 && (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out picked) || picked < 0 || picked >= values.Count))
                {
                    return $"One of {string.Join(", ", values)} is expected";
                }
                option.CurrentListOptionIndex = picked;
                return null;
            };
            return index;
        }

        // Reads "Name=Value" or "Name Value"; a bad value or an unknown name is said and asked again
        public GetResult Get()
        {
            while (true)
            {
                var line = RhinoApp.ReadLine($"{m_prompt} ( {string.Join("  ", m_options.Select(o => $"{o.EnglishName}={o.Show()}"))} )", false)?.Trim();
                if (line == null)
                {
                    return m_result = GetResult.Cancel;
                }
                if (line.Length == 0)
                {
                    if (m_accept_nothing)
                    {
                        return m_result = GetResult.Nothing;
                    }
                    continue;
                }
                var split = line.IndexOfAny(new[] { '=', ' ' });
                var name = split < 0 ? line : line.Substring(0, split);
                var value = split < 0 ? null : line.Substring(split + 1).Trim();
                var index = m_options.FindIndex(o => o.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
                var error = index < 0 ? $"Unknown option: {name}" : m_options[index].Set(value);
                if (error == null)
                {
                    m_option_index = index + 1;
                    return m_result = GetResult.Option;
                }
                RhinoApp.WriteLine(error);
            }
        }

        private int Add(string englishName, Func<string> show, Func<string, string> set)
        {
            m_options.Add(new CommandLineOption(englishName) { Show = show, Set = set });
            return m_options.Count;
        }
    }

    public class GetCancel
    {
        private string m_prompt;

        public void SetCommandPrompt(string prompt) => m_prompt = prompt;

        // Success when the task ran to completion, Cancel when it was cancelled or faulted
        public Result Wait(Task task, RhinoDoc doc)
        {
            if (!string.IsNullOrEmpty(m_prompt))
            {
                RhinoApp.WriteLine(m_prompt);
            }
            try
            {
                task.Wait();
            }
            catch (AggregateException)
            {
            }
            return task.Status == TaskStatus.RanToCompletion ? Result.Success : Result.Cancel;
        }
    }
}
