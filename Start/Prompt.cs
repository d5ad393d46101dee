using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BeldaRex;

namespace Start
{
    /// <summary>
    /// The window's one prompt for values: a labelled text box for each, with OK and Cancel. The
    /// dialogs that ask for a number (or a few, or a text) all go through it. Labels are string
    /// keys, shown through LocalizeTools.
    /// </summary>
    public class Prompt : OkCancelDialog
    {
        readonly TextBox[] boxes;

        Prompt(string title, string[] labels, string[] values) : base(title)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            boxes = new TextBox[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                boxes[i] = new TextBox { Text = values[i] ?? "" };
                AddRow(grid, labels[i], boxes[i]);
            }
            SetBody(grid);
            Loaded += (s, e) => { if (boxes.Length > 0) { boxes[0].Focus(); boxes[0].SelectAll(); } };
        }

        /// <summary>
        /// The answers stay in the boxes, where the caller reads them after OK.
        /// </summary>
        protected override void Apply()
        {
        }

        /// <summary>
        /// Asks for texts; null when the user cancels.
        /// </summary>
        public static string[] AskTexts(string title, string[] labels, params string[] values)
        {
            Prompt prompt = new Prompt(title, labels, values);
            return prompt.ShowDialog() == true ? prompt.boxes.Select(b => b.Text).ToArray() : null;
        }

        /// <summary>
        /// Asks for numbers, each within min to max; an answer that is not such a number is asked
        /// again. Null when the user cancels.
        /// </summary>
        public static double[] AskNumbers(string title, string[] labels, double[] values, double min, double max)
        {
            string[] texts = values.Select(v => v.ToString(CultureInfo.CurrentCulture)).ToArray();
            while (true)
            {
                texts = AskTexts(title, labels, texts);
                if (texts == null)
                    return null;
                double[] numbers = new double[texts.Length];
                bool valid = true;
                for (int i = 0; i < texts.Length; i++)
                    valid &= double.TryParse(texts[i], NumberStyles.Float, CultureInfo.CurrentCulture, out numbers[i]) && numbers[i] >= min && numbers[i] <= max;
                if (valid)
                    return numbers;
                MessageBox.Show(string.Format(LocalizeTools.GetString("dlgNumberBetween"), min, max), LocalizeTools.GetString(title));
            }
        }

        /// <summary>
        /// Asks for one number within min to max; null when the user cancels.
        /// </summary>
        public static double? AskNumber(string title, string label, double value, double min, double max)
        {
            double[] numbers = AskNumbers(title, new[] { label }, new[] { value }, min, max);
            return numbers == null ? (double?)null : numbers[0];
        }
    }
}
