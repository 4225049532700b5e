/*
 * Restricts a TextBox to whole or decimal numbers through the NumericFilter attached property.
 * Setting Integer or Double hooks typing and paste checks that read the filter again on each
 * event. Typed text is blocked by marking PreviewTextInput handled, pasted text by cancelling the
 * paste command; the hooks are removed when the TextBox unloads and restored when it loads again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BRARETEC.Module.Core.Utils
{
    public class NumericOnly
    {
        public static readonly DependencyProperty NumericFilterProperty =
            DependencyProperty.RegisterAttached("NumericFilter", typeof(NumericFilterEnum), typeof(NumericOnly), new PropertyMetadata(NumericFilterEnum.None, NumericFilterPropertyChanged));

        public static NumericFilterEnum GetNumericFilter(DependencyObject obj)
        {
            return (NumericFilterEnum)obj.GetValue(NumericFilterProperty);
        }

        public static void SetNumericFilter(DependencyObject obj, NumericFilterEnum value)
        {
            obj.SetValue(NumericFilterProperty, value);
        }

        private static void NumericFilterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = d as TextBox;
            if (textBox is not null)
            {
                NumericFilterEnum nfe = GetNumericFilter(d);
                // Setting None does not unhook; handlers are removed only on Unloaded.
                if (nfe != NumericFilterEnum.None)
                {
                    textBox.Unloaded += new RoutedEventHandler(tb_Unloaded);
                    textBox.PreviewTextInput += new TextCompositionEventHandler(tb_PreviewTextInput);
                    DataObject.AddPastingHandler(textBox, HandlePaste);
                }
            }
        }

        private static void HandlePaste(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes that carry no text pass unchecked.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.Text, true)) return;

            // Get the text that is being pasted
            string text = e.SourceDataObject.GetData(DataFormats.Text) as string;

            // get the type of numeric filter 
            NumericFilterEnum nfe = GetNumericFilter((DependencyObject)sender);

            bool isValid = false;

            switch (nfe)
            {
                case NumericFilterEnum.Integer:
                    {
                        long value = 0;
                        // The pasted text alone must parse as a long, so "123" passes and "12a" is
                        // cancelled; the existing text is not combined in.
                        isValid = long.TryParse(text, out value);
                        break;
                    }
                case NumericFilterEnum.Double:
                    {
                        double value = 0;
                        TextBox tb = sender as TextBox;
                        // Unless the whole text is selected, the paste replaces the selection
                        // within the existing text and the full result must parse. Example with
                        // "." as decimal separator: text 1.5, caret at the end, pasting .2 gives
                        // 1.5.2, which is cancelled.
                        if (tb.SelectedText.Length != tb.Text.Length)
                        {
                            // dont overwrite any selected text 
                            string front = tb.Text.Substring(0, tb.SelectionStart);
                            int ssl = tb.SelectionStart + tb.SelectionLength;
                            string end = tb.Text.Substring(ssl, tb.Text.Length - ssl);
                            text = front + text + end;
                        }
                      
                        isValid = double.TryParse(text, out value);
                        break;
                    }
                default:
                    break;
            }

            if (!isValid)
            {
                e.CancelCommand();
            }
        }

        private static void tb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            NumericFilterEnum nfe = GetNumericFilter((DependencyObject)sender);

            switch (nfe)
            {
                case NumericFilterEnum.Integer:
                    {
                        int value = 0;
                        // Each typed chunk must parse as an int by itself, so digits pass while a
                        // lone minus sign or separator is blocked.
                        e.Handled = !int.TryParse(e.Text, out value);// only let valid numbers through
                        break;
                    }
                case NumericFilterEnum.Double:
                    {
                        double doubleValue = 0.0;
                        // A chunk passes if it parses as a double, or if it is the current
                        // culture's decimal separator and the text has none yet; typing the
                        // separator into 3 passes, into 3.1 it is blocked.
                        e.Handled = !double.TryParse(e.Text, out doubleValue) && (e.Text != NumberFormatInfo.CurrentInfo.NumberDecimalSeparator || ((TextBox)sender).Text.Contains(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator));
                        break;
                    }
                default:
                    break;
            }
        }

        private static void tb_Unloaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox is not null)
            {
                textBox.PreviewTextInput -= new TextCompositionEventHandler(tb_PreviewTextInput);
                textBox.Unloaded -= new RoutedEventHandler(tb_Unloaded);
                DataObject.RemovePastingHandler(textBox, HandlePaste);
                textBox.Loaded -= new RoutedEventHandler(tb_Loaded);
                textBox.Loaded += new RoutedEventHandler(tb_Loaded);
            }
        }

        private static void tb_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox is not null)
            {
                textBox.Loaded -= new RoutedEventHandler(tb_Loaded);
                if (GetNumericFilter(textBox) != NumericFilterEnum.None)
                {
                    textBox.Unloaded -= new RoutedEventHandler(tb_Unloaded);
                    textBox.PreviewTextInput -= new TextCompositionEventHandler(tb_PreviewTextInput);
                    DataObject.RemovePastingHandler(textBox, HandlePaste);
                    textBox.Unloaded += new RoutedEventHandler(tb_Unloaded);
                    textBox.PreviewTextInput += new TextCompositionEventHandler(tb_PreviewTextInput);
                    DataObject.AddPastingHandler(textBox, HandlePaste);
                }
            }
        }

        public enum NumericFilterEnum
        {
            None,
            Integer,
            Double
        }
    }
}
