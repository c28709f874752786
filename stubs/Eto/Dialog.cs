// Stand-in for the Eto.Forms windows: a dialog is printed row by row and driven from the command line.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Eto.Forms
{
    public class Window : Control
    {
        private Control m_content;

        public string Title { get; set; }

        public Control Content
        {
            get => m_content;
            set
            {
                m_content = value;
                UpdateBindings(null);
            }
        }

        internal override IEnumerable<Control> Children => m_content == null ? Enumerable.Empty<Control>() : new[] { m_content };
    }

    public class Dialog<T> : Window
    {
        public T Result { get; set; }

        public event EventHandler<CancelEventArgs> Closing;

        // Prints the title and each row, the visible input controls numbered, then reads lines:
        // "N" clicks, toggles or checks control N, "N value" sets it, "OK" or "Cancel" (or the end of input) closes.
        protected T ShowText(T ok, T cancel)
        {
            Result = cancel;
            var show = true;
            while (true)
            {
                var inputs = new List<Control>();
                var lines = new List<string>();
                Render(Content, inputs, lines);
                if (show)
                {
                    Console.WriteLine(Title);
                    lines.ForEach(l => Console.WriteLine("  " + l));
                }
                var line = TextConsole.ReadLine("Type N, N value, OK or Cancel")?.Trim();
                if (line == null || line.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                if (line.Equals("OK", StringComparison.OrdinalIgnoreCase))
                {
                    Result = ok;
                    break;
                }
                var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string error;
                if (words.Length == 0 || !int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1 || number > inputs.Count)
                {
                    error = $"Type a control's number from 1 to {inputs.Count}, then a value where it takes one";
                }
                else if (!inputs[number - 1].Enabled)
                {
                    error = $"Control {number} is disabled";
                }
                else
                {
                    error = inputs[number - 1].Change(words.Length > 1 ? words[1].Trim() : null);
                }
                if (error != null)
                {
                    Console.WriteLine(error);
                }
                show = error == null;
            }
            // Cancel is never read after the event, so a handler that sets it cannot keep the
            // dialog open, as it can in Eto.
            Closing?.Invoke(this, new CancelEventArgs());
            return Result;
        }

        // A table row goes on one line, unless a cell holds a layout of several rows
        private static void Render(Control control, List<Control> inputs, List<string> lines)
        {
            if (control == null || !control.Visible)
            {
                return;
            }
            if (control is TableLayout table)
            {
                foreach (var row in table.Rows)
                {
                    var cells = row.Cells.Select(c =>
                    {
                        var cellLines = new List<string>();
                        Render(c?.Control, inputs, cellLines);
                        return cellLines;
                    }).ToList();
                    if (cells.All(c => c.Count <= 1))
                    {
                        lines.Add(string.Join("   ", cells.SelectMany(c => c).Where(l => l.Length > 0)));
                    }
                    else
                    {
                        lines.AddRange(cells.SelectMany(c => c));
                    }
                }
                lines.RemoveAll(l => l.Trim().Length == 0);
                return;
            }
            var text = control.Show();
            if (control.IsInput)
            {
                inputs.Add(control);
                text = $"{inputs.Count}: {text}{(control.Enabled ? string.Empty : " (disabled)")}";
            }
            lines.Add(text);
        }
    }
}
