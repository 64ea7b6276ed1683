/*
 * Turns a nullable whole-number count of days into a short Japanese duration label for WPF
 * bindings, and ProvideValue gives every XAML use one shared converter instance. Convert picks the
 * unit by range: days below 7, a week number below 30, months below 365, and years plus leftover
 * months from 365 on. Every label ends in a full-width space.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;


namespace calbelor.common
{

    /// <summary>
    /// 装置稼働日数のテキスト変換クラス
    /// </summary>
    [ValueConversion(sourceType: typeof(int?), targetType: typeof(string))]
    public sealed class MachineCountStringConverter : MarkupExtension, IValueConverter
    {
        // クラスをシングルトン化する
        private static MachineCountStringConverter _instance;


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new MachineCountStringConverter());
        }


        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null count is passed through as null instead of a label.
            if (value == null)
            {
                return null;
            }

            string ret = null;
            if ((int)value < 7)
            {
                ret = value.ToString() + "日　";
            }
            else if ((int)value < 30)
            {
                ret = ((int)value / 7 + 1).ToString() + "週目　";
            }
            else if ((int)value < 365)
            {
                ret = ((int)value / 30).ToString() + "カ月　";
            }
            else
            {
                var year = (int)value / 365;
                var month = ((int)value - (year * 365)) / 30;
                ret = string.Format("{0}年{1}カ月　", year, month);
            }

            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
