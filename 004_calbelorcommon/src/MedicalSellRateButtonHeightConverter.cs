/*
 * Computes a rate button's height from two bound inputs. values[0] is the parent grid height, and
 * values[1] is a number that, together with an integer converter parameter, picks a percentage
 * from small tables. Convert multiplies the parent height by that percentage and returns 0.01 for
 * results that are not positive. Only the first two entries of values are read.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;


namespace calbelor.common
{

    /// <summary>
    /// レートボタンの高さ調整（可変式に補正)
    /// </summary>
    public sealed class MedicalSellRateButtonHeightConverter: MarkupExtension, IMultiValueConverter
    {
        // クラスをシングルトン化する
        private static MedicalSellRateButtonHeightConverter _instance;


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new MedicalSellRateButtonHeightConverter());
        }


        #region IMultiValueConverter メンバ

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // 親（グリッド）の高さを数値で取得
            var parentHeight = ParseHeight(values[0]);

            // パラメータ＋縦幅指定で高さを取得
            var height = ParseParam(values[1], parameter);

            // Example: parent height 600, values[1] = 5 and parameter "1" select 5.5 percent, so
            // the result is 600 × 0.055 = 33.
            var ret = parentHeight * (height / 100.0);
            if (ret > 0)
            {
                return ret;
            }
            else
            {
                return 0.01;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }


        /// <summary>
        /// Accepts the four numeric types directly and otherwise parses the text. Anything that
        /// does not parse gives height 0, which Convert then turns into 0.01.
        /// </summary>
        private double ParseHeight(object value)
        {
            double height = 0;
            if (value is double)
            {
                height = (double)value;
            }
            else if (value is int)
            {
                height = (int)value;
            }
            else if (value is long)
            {
                height = (long)value;
            }
            else if (value is float)
            {
                height = (float)value;
            }
            else
            {
                if (double.TryParse(value.ToString(), out double x))
                {
                    height = x;
                }
            }
            return height;
        }

        /// <summary>
        /// 親の高さに縦幅指定で高さを取得する
        /// </summary>
        private double ParseParam(object value, object parameter)
        {
            // 4.5 is the percentage used when values[1] is not numeric, or when the parameter text
            // is not an integer, such as "1.5".
            var height = 4.5;
            double? min = null;
            if (value is double)
            {
                min = (double)value;
            }
            else if (value is int)
            {
                min = (int)value;
            }
            else if (value is long)
            {
                min = (long)value;
            }
            else if (value is float)
            {
                min = (float)value;
            }
            else if (double.TryParse(value.ToString(), out double x))
            {
                min = x;
            }
            // Parameters 1 and 2 each step through the thresholds 4, 5, 6 and 7 and take the first
            // threshold that is at least min. Any other integer parameter falls to the last table.
            if (min.HasValue && int.TryParse(parameter.ToString(), out int p))
            {
                if (p == 1)
                {
                    // Example: min 5 fails 4 >= 5 and matches 5 >= 5, giving 5.5. Min 7.2 passes
                    // no threshold and falls to 4.0.
                    if (4 >= min)
                        height = 6.8; // 3mL
                    else if (5 >= min)
                        height = 5.5; // 4mL
                    else if (6 >= min)
                        height = 5.0; // 5mL
                    else if (7 >= min)
                        height = 4.6; // 5.5mL
                    else
                        height = 4.0; // 6mL-
                }
                else if (p == 2)
                {
                    // Uses the same thresholds as table 1 with smaller percentages. For example,
                    // min 8 gives 3.0, so a parent height of 600 yields 18.
                    if (4 >= min)
                        height = 5.3; // 3mL
                    else if (5 >= min)
                        height = 4.4; // 4mL
                    else if (6 >= min)
                        height = 3.75; // 5mL
                    else if (7 >= min)
                        height = 3.3; // 5.5mL
                    else
                        height = 3.0; // 6mL-
                }
                else
                {
                    // Every branch here yields 4.0, so min only decides whether the result is 4.0
                    // or, when it did not parse, the 4.5 default.
                    if (4 >= min)
                        height = 4.0; // 3mL
                    else if (5 >= min)
                        height = 4.0; // 4mL
                    else if (6 >= min)
                        height = 4.0; // 5mL
                    else if (7 >= min)
                        height = 4.0; // 5.5mL
                    else
                        height = 4.0; // 6mL-
                }
            }

            return height;
        }

        #endregion
    }
}
