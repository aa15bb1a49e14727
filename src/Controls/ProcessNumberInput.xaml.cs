/*
 * Input box for a 20-digit process number that keeps its text masked as NNNNNNN-NN.NNNN.N.NN.NNNN
 * while the user types or pastes. Keystrokes are filtered to digits, and TextChanged strips,
 * truncates and reformats the text, then puts the caret back by counting digits. Apply does the
 * same for values set through ProcessNumber and for full pastes. The _isUpdating flag marks
 * programmatic text changes so TextChanged does not reformat them again, and Enter raises
 * SubmitRequested instead of reaching the box.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvaLio.Controls
{
    public partial class ProcessNumberInput : UserControl
    {
        /// <summary>
        /// Matches only a fully formatted number whose fourth and fifth groups are the literal 4
        /// and 03, so other 20-digit numbers count as invalid.
        /// </summary>
        private static readonly Regex CnjRegex = new(@"^\d{7}-\d{2}\.\d{4}\.4\.03\.\d{4}$", RegexOptions.Compiled);
        private bool _isUpdating;

        public event EventHandler? SubmitRequested;

        public ProcessNumberInput()
        {
            InitializeComponent();
            DataObject.AddPastingHandler(MainTextBox, MainTextBox_Pasting);
        }

        public string ProcessNumber
        {
            get => MainTextBox.Text;
            set => Apply(value);
        }

        public bool IsEmpty => string.IsNullOrWhiteSpace(MainTextBox.Text);
        public bool IsValid => CnjRegex.IsMatch(ProcessNumber);

        public void Clear()
        {
            _isUpdating = true;
            MainTextBox.Clear();
            _isUpdating = false;
            SetError(false);
        }

        public void SetError(bool hasError)
        {
            MainTextBox.BorderBrush = hasError
                ? (Brush)FindResource("ErrorBrush")
                : (Brush)FindResource("SilverBrush");
        }

        private void MainTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Separators come only from FormatCnj, so any composition containing a non-digit is
            // rejected, typed separators included.
            e.Handled = e.Text.Any(character => !char.IsDigit(character));
        }

        private void MainTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SubmitRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        private void MainTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text)) return;
            var digits = new string((e.DataObject.GetData(DataFormats.Text) as string ?? "")
                .Where(char.IsDigit)
                .ToArray());
            // Pastes with any other digit count fall through to the normal paste, and TextChanged
            // then reformats the merged text.
            if (digits.Length != 20) return;

            // Cancelling the default paste before Apply makes the pasted number replace the whole
            // text rather than be inserted at the caret.
            e.CancelCommand();
            Apply(digits);
        }

        private void MainTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips changes made by Apply, Clear or the reformat below, which would otherwise
            // re-enter this handler.
            if (_isUpdating) return;

            var current = MainTextBox.Text;
            var digits = new string(current.Where(char.IsDigit).ToArray());
            if (digits.Length > 20) digits = digits[..20];

            var formatted = FormatCnj(digits);
            if (current != formatted)
            {
                _isUpdating = true;
                var caret = MainTextBox.CaretIndex;
                // Example: with the caret at 8 in "12345678", 8 digits lie before it, and the loop
                // below walks "1234567-8" and stops after the eighth digit, at index 9.
                var nonDigitsBeforeCaret = current.Take(caret).Count(c => !char.IsDigit(c));
                var digitsBeforeCaret = caret - nonDigitsBeforeCaret;

                MainTextBox.Text = formatted;

                var newCaret = 0;
                var digitsSeen = 0;
                foreach (var character in formatted)
                {
                    if (digitsSeen == digitsBeforeCaret) break;
                    if (char.IsDigit(character)) digitsSeen++;
                    newCaret++;
                }

                MainTextBox.CaretIndex = newCaret;
                _isUpdating = false;
            }
            SetError(false);
        }

        private string FormatCnj(string digits)
        {
            if (digits.Length == 0) return "";

            var builder = new StringBuilder();
            for (var index = 0; index < digits.Length; index++)
            {
                // For the digits "12345678901234567890" this yields "1234567-89.0123.4.56.7890"; a
                // shorter input gets only the separators its length has reached.
                if (index == 7) builder.Append('-');
                else if (index is 9 or 13 or 14 or 16) builder.Append('.');
                builder.Append(digits[index]);
            }
            return builder.ToString();
        }

        private void Apply(string? value)
        {
            var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length > 20) digits = digits[..20];
            _isUpdating = true;
            MainTextBox.Text = FormatCnj(digits);
            MainTextBox.CaretIndex = MainTextBox.Text.Length;
            _isUpdating = false;
            SetError(false);
        }

        private void MainTextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MainTextBox.SelectAll();
            e.Handled = true;
        }
    }
}
