/*
 * Turns a unit text into a Visibility so that a unit label shows only for the matching graph. The
 * parameter names the graph kind and the value is the unit. Parameter "1" shows the label only for
 * "人", "2" only for "%", and "0" for any non-null value. Every other case, and a null value,
 * collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace calbelor.common
{
    /// <summary>
    /// テキストから、単位テキストの表示/非表示を設定するクラス
    /// </summary>
    public sealed class TextToTrueFalseConverter : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        private static TextToTrueFalseConverter _instance;
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new TextToTrueFalseConverter());
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Visibility ret = Visibility.Collapsed;

            if (value != null)
            {
                // A value that is not a string is compared by its ToString text, so a value whose
                // text is "%" counts the same as the string "%".
                string tempValue = value as string;
                string tempParameter = (string)parameter;

                tempValue = tempValue ?? value.ToString();

                //人数グラフの単位設定
                if (tempValue == "人" && tempParameter == "1")
                {
                    ret = Visibility.Visible;
                }
                //回転率グラフの単位設定
                else if (tempValue == "%" && tempParameter == "2")
                {
                    ret = Visibility.Visible;
                }
                else if (tempParameter == "0")
                {
                    // Parameter "0" is checked after the unit matches, so it shows the label
                    // whatever the unit text is.
                    ret = Visibility.Visible;
                }
                else
                {
                    ret = Visibility.Collapsed;
                }

            }
            else
            {
                ret = Visibility.Collapsed;
            }

            return ret;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
