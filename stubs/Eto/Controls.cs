// Stand-in for the Eto.Forms controls: plain, text-mode controls that hold their values. A control raises
// its change only when its value changes; a user may change only an enabled control (see Dialog<T>).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum VerticalAlignment
    {
        Center
    }

    public enum Keys
    {
        G
    }

    public class KeyEventArgs : EventArgs
    {
        public Keys Key { get; }
    }

    public class Control
    {
        private object m_data_context;
        private bool m_reading;
        private readonly List<DataBinding> m_bindings = new List<DataBinding>();

        public bool Enabled { get; set; } = true;

        public bool Visible { get; set; } = true;

        // There is no keyboard here
        public event EventHandler<KeyEventArgs> KeyDown
        {
            // A handler given here is dropped and never called, whereas Eto raises KeyDown for
            // keys pressed while the control has focus.
            add { }
            remove { }
        }

        public object DataContext
        {
            // Gives only a context set on this control itself, never one inherited from a
            // container; in Eto a control with none of its own reports its parent's, though the
            // bindings here still read the inherited one through UpdateBindings.
            get => m_data_context;
            set
            {
                if (m_data_context is INotifyPropertyChanged old)
                {
                    old.PropertyChanged -= DataContextPropertyChanged;
                }
                m_data_context = value;
                if (value is INotifyPropertyChanged notifier)
                {
                    notifier.PropertyChanged += DataContextPropertyChanged;
                }
                UpdateBindings(null);
            }
        }

        internal virtual IEnumerable<Control> Children => Enumerable.Empty<Control>();

        // Text-mode face: a control the user can change, its text, and the change the user asks for
        internal virtual bool IsInput => false;

        internal virtual string Show() => string.Empty;

        internal virtual string Change(string value) => "This control takes no value";

        internal void AddBinding(DataBinding binding)
        {
            m_bindings.Add(binding);
        }

        // Reads the bindings of this control and of its children from the data context they inherit
        internal void UpdateBindings(object inheritedContext)
        {
            var context = m_data_context ?? inheritedContext;
            if (context == null)
            {
                return;
            }
            var was_reading = m_reading;
            m_reading = true;
            try
            {
                foreach (var binding in m_bindings)
                {
                    binding.Read(context);
                }
            }
            finally
            {
                m_reading = was_reading;
            }
            foreach (var child in Children.ToList())
            {
                child.UpdateBindings(context);
            }
        }

        // A value just read from the data context is not written back
        protected void OnValueChanged(string propertyName)
        {
            if (m_reading)
            {
                return;
            }
            foreach (var binding in m_bindings)
            {
                binding.Write(propertyName);
            }
        }

        private void DataContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateBindings(null);
        }
    }

    public class Label : Control
    {
        public string Text { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        internal override string Show() => Text?.Trim() ?? string.Empty;
    }

    public class Button : Control
    {
        public string Text { get; set; }

        public event EventHandler<EventArgs> Click;

        internal override bool IsInput => true;

        internal override string Show() => $"<{Text}>";

        internal override string Change(string value)
        {
            if (value != null)
            {
                return "A button takes no value";
            }
            Click?.Invoke(this, EventArgs.Empty);
            return null;
        }
    }

    public class CheckBox : Control
    {
        private bool? m_checked = false;

        public string Text { get; set; }

        public bool? Checked
        {
            get => m_checked;
            set
            {
                if (m_checked == value)
                {
                    return;
                }
                m_checked = value;
                OnValueChanged(nameof(Checked));
            }
        }

        internal override bool IsInput => true;

        internal override string Show() => $"[{(Checked == true ? "x" : " ")}] {Text}".TrimEnd();

        internal override string Change(string value)
        {
            if (value != null)
            {
                return "A check box takes no value: its number toggles it";
            }
            Checked = Checked != true;
            return null;
        }
    }

    public class RadioButton : Control
    {
        private bool m_checked;
        private readonly List<RadioButton> m_group;

        // Radio buttons made with the same controller form a group: checking one unchecks the others
        public RadioButton(RadioButton controller = null)
        {
            m_group = controller?.m_group ?? new List<RadioButton>();
            m_group.Add(this);
        }

        public string Text { get; set; }

        public bool Checked
        {
            get => m_checked;
            set
            {
                if (m_checked == value)
                {
                    return;
                }
                if (value)
                {
                    foreach (var other in m_group.Where(c => c != this))
                    {
                        other.Checked = false;
                    }
                }
                m_checked = value;
                OnValueChanged(nameof(Checked));
            }
        }

        internal override bool IsInput => true;

        internal override string Show() => $"({(Checked ? "o" : " ")}) {Text}";

        internal override string Change(string value)
        {
            if (value != null)
            {
                return "A radio button takes no value: its number checks it";
            }
            Checked = true;
            return null;
        }
    }

    public class DropDown : Control
    {
        private int m_selected_index = -1;

        public IEnumerable<object> DataStore { get; set; }

        public event EventHandler<EventArgs> SelectedIndexChanged;

        public int SelectedIndex
        {
            get => m_selected_index;
            set
            {
                if (m_selected_index == value)
                {
                    return;
                }
                m_selected_index = value;
                OnValueChanged(nameof(SelectedIndex));
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override bool IsInput => true;

        private List<string> Items => (DataStore ?? Enumerable.Empty<object>()).Select(i => i.ToString()).ToList();

        internal override string Show()
        {
            var items = Items;
            var selected = SelectedIndex >= 0 && SelectedIndex < items.Count ? items[SelectedIndex] : string.Empty;
            return $"{selected} {{{string.Join(", ", items.Select((item, index) => $"{index} {item}"))}}}";
        }

        // Picks by index or by text
        internal override string Change(string value)
        {
            var items = Items;
            var index = items.FindIndex(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0 || index >= items.Count))
            {
                return $"Pick one of: {string.Join(", ", items)}";
            }
            SelectedIndex = index;
            return null;
        }
    }

    public class NumericStepper : Control
    {
        private double m_value;

        public double MinValue { get; set; } = double.MinValue;

        public double MaxValue { get; set; } = double.MaxValue;

        public double Increment { get; set; } = 1;

        /// <summary>
        /// Kept but never applied: Show prints Value with all its digits, whereas Eto shows at most
        /// this many decimal places.
        /// </summary>
        public int MaximumDecimalPlaces { get; set; }

        public double Value
        {
            get => m_value;
            set
            {
                if (m_value == value)
                {
                    return;
                }
                m_value = value;
                OnValueChanged(nameof(Value));
            }
        }

        internal override bool IsInput => true;

        internal override string Show() => $"[{Value.ToString(CultureInfo.InvariantCulture)}]";

        // A number above MaxValue is refused; one below MinValue is raised to it
        internal override string Change(string value)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return $"{value ?? "Nothing"} is not a number";
            }
            if (number > MaxValue)
            {
                return $"{value} is above the maximum {MaxValue.ToString(CultureInfo.InvariantCulture)}";
            }
            Value = Math.Max(number, MinValue);
            return null;
        }
    }

    public class TableCell
    {
        /// <summary>
        /// scaleWidth is dropped and the cell has no ScaleWidth, whereas in Eto a cell with it set
        /// shares out the table's spare width.
        /// </summary>
        public TableCell(Control control = null, bool scaleWidth = false)
        {
            Control = control;
        }

        public Control Control { get; }

        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    public class TableRow
    {
        public TableRow(params TableCell[] cells)
        {
            Cells = cells.ToList();
        }

        public List<TableCell> Cells { get; }

        public static implicit operator TableRow(Control control) => new TableRow(control);
    }

    // Styles are kept in name only: there is nothing to style in a text-mode dialog
    public class StyleProvider
    {
        /// <summary>
        /// The handler is never called, whereas Eto runs it on each control of type T whose Style
        /// names this style.
        /// </summary>
        public void Add<T>(string style, Action<T> handler) where T : Control
        {
        }
    }

    public class TableLayout : Control
    {
        public Padding Padding { get; set; }

        public Size Spacing { get; set; }

        public List<TableRow> Rows { get; } = new List<TableRow>();

        public StyleProvider Styles { get; } = new StyleProvider();

        internal override IEnumerable<Control> Children => Rows.SelectMany(r => r.Cells).Select(c => c?.Control).Where(c => c != null);
    }
}
