/*
 * Applies the same blue-for-positive, red-for-negative shading as ValueToGradationConverter, but
 * on a scale of 5 and reaching fully saturated colors. Null and 0 return no brush.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace calbelor.common
{
    /// <summary>
    /// 色濃淡コンバータ
    /// </summary>
    [ValueConversion(sourceType: typeof(double), targetType: typeof(double))]
    public class ValueToGradationConverter_A : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        // クラスをシングルトン化する
        private static ValueToGradationConverter_A _instance;


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new ValueToGradationConverter_A());
        }

        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value and exactly 0 both return no brush.
            if (!((Nullable<double>)value).HasValue || (double)value == 0)
            {
                return null;
            }
            // At 5 or above the brush is pure blue, and at -5 or below pure red.
            if ((double)value >= 5)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x00, 0x00, 0xFF));
            }
            if ((double)value <= -5)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xFF, 0x00, 0x00));
            }

            var posi_value = Math.Abs((double)value);
            // The changing channels start near 200 (0xC8) just above 0 and drop by 40 per unit.
            // For example, 2.5 gives 200 − 100 = 100, and −1 gives red 255 with green and blue
            // 160.
            var v = (byte)(0xC8 - (posi_value / 5.0) * 200);
            if ((double)value > 0)
            {
                // The cast to byte truncates, so 4.99 gives 200 − 199.6 = 0.4 and thus 0, the same
                // color as the cap at 5.
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, v, v, 0xFF));
            }
            else
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xFF, v, v));
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
        #endregion
    }
}
