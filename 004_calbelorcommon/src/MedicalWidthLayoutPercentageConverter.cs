/*
 * Sizes a control's width as a percentage of a bound value, in the same way as the height
 * converter but with a floor of 1047 instead of 538. ParseParam turns the value and the converter
 * parameter into doubles. Convert multiplies and raises small positive results to 1047, and
 * ConvertBack divides back without the floor. Anything that is not positive comes back as 0.01.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;


namespace calbelor.common
{

    /// <summary>
    /// コントロールの側幅変換クラス
    /// </summary>
    [ValueConversion(sourceType: typeof(double), targetType: typeof(double))]
    public sealed class MedicalWidthLayoutPercentageConverter : MarkupExtension, IValueConverter
    {
        // クラスをシングルトン化する
        private static MedicalWidthLayoutPercentageConverter _instance;


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new MedicalWidthLayoutPercentageConverter());
        }


        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var (wk_value, percentage) = ParseParam(value, parameter);
            // Example: value 1920 with parameter "50" gives 960, which is raised to 1047. Value
            // 2560 with "50" gives 1280, which is kept.
            var ret = wk_value * (percentage / 100.0);
            // Only positive products reach the floor. Zero or negative products skip it and return
            // 0.01.
            if (ret > 0)
            {
                if (ret < 1047)
                {
                    ret = 1047; // X-13など、他の解像度による対策のため増やす
                }
                return ret;
            }
            else
            {
                return 0.01;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var (wk_value, percentage) = ParseParam(value, parameter);
            // Divides by the fraction, so 1280 with "50" becomes 2560. A floored 1047 maps back to
            // 2094, not to the value that produced it.
            var ret = wk_value / (percentage / 100.0);
            if (ret > 0)
            {
                return ret;
            }
            else
            {
                return 0.01;
            }
        }

        /// <summary>
        /// It returns (value, percentage). A null or unparsable value gives 0 and a null or
        /// unparsable parameter gives 100.
        /// </summary>
        private (double, double) ParseParam(object value, object parameter)
        {
            double wk_value = 0;
            if (value is double)
            {
                wk_value = (double)value;
            }
            else if (value is int)
            {
                wk_value = (int)value;
            }
            else if (value is long)
            {
                wk_value = (long)value;
            }
            else if (value is float)
            {
                wk_value = (float)value;
            }
            else
            {
                // The null-conditional call passes null text to double.TryParse, which fails, so a
                // null value keeps 0 instead of throwing.
                if (double.TryParse(value?.ToString(), out double wk_x))
                {
                    wk_value = wk_x;
                }
            }

            // Numeric parameters are read exactly, and text such as "50" is parsed in the current
            // culture.
            double percentage = 100;
            if (parameter is double)
            {
                percentage = (double)parameter;
            }
            else if (parameter is int)
            {
                percentage = (int)parameter;
            }
            else if (parameter is long)
            {
                percentage = (long)parameter;
            }
            else if (parameter is float)
            {
                percentage = (float)parameter;
            }
            else
            {
                if (double.TryParse(parameter?.ToString(), out double wk_x))
                {
                    percentage = wk_x;
                }
            }

            return (wk_value, percentage);
        }
        #endregion
    }
}
