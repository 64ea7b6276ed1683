/*
 * Multiplies a numeric binding value by a factor taken from the converter parameter to size footer
 * buttons, and never returns zero or a negative size. The value may be any of the four numeric
 * types or text that parses as a double. Anything else counts as 0, and so does a parameter that
 * does not parse.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace calbelor.common
{

    /// <summary>
    /// 医療機器 フッタ ボタンレイアウト変換コンバータ
    /// </summary>
    [ValueConversion(sourceType: typeof(double), targetType: typeof(double))]
    public sealed class MedicalButtonLayoutConverter : MarkupExtension, IValueConverter
    {
        // クラスをシングルトン化する
        private static MedicalButtonLayoutConverter _instance;
        public object DisplayRectangle { get; private set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new MedicalButtonLayoutConverter());
        }


        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var wk_value = 0.0;
            if (value is int || value is long || value is float || value is double)
            {
                wk_value = System.Convert.ToDouble(value);
            }
            else
            {
                if (double.TryParse(value.ToString(), out double w_x))
                {
                    wk_value = w_x;
                }
            }

            var factor = 0.0;
            // The parameter is always read through its text, so "0.25" and a boxed 0.25 both work.
            // Example: value 200 with "0.25" gives 50.
            if (double.TryParse(parameter.ToString(), out double x))
            {
                factor = x;
            }

            var ret = wk_value * factor;
            // A zero or negative product, including every case where a parse failed, is replaced
            // by 0.01 instead of 0.
            if (ret > 0)
            {
                return ret;
            }
            else
            {
                return 0.01;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
