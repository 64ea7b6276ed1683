/*
 * Maps a signed number to a brush for shading. Positive values get blue tints, negative values get
 * red tints, and 0 or null gets no brush at all. The tint deepens linearly with the magnitude up
 * to 30.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;


namespace calbelor.common
{
    /// <summary>
    /// 色濃淡コンバータ
    /// </summary>
    [ValueConversion(sourceType: typeof(double), targetType: typeof(double))]
    public class ValueToGradationConverter : MarkupExtension, IValueConverter
    {
        // クラスをシングルトン化する
        private static ValueToGradationConverter _instance;


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new ValueToGradationConverter());
        }

        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value unboxes to a Nullable with no value and returns null, as does exactly
            // 0.
            if (!((Nullable<double>)value).HasValue || (double)value == 0)
            {
                return null;
            }
            // At 30 or above (-30 or below) the brush stays at the deepest shade that 30 reaches.
            if ((double)value >= 30)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x64, 0x64, 0xFF));
            }
            if ((double)value <= -30)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xFF, 0x64, 0x64));
            }

            var posi_value = Math.Abs((double)value);
            // The changing channels fall from 230 (0xE6) toward 100 as the magnitude nears 30. For
            // example, 15 gives 230 − 65 = 165 for red and green, which is a mid blue.
            var v = (byte)(0xE6 - (posi_value / 30.0) * 130);
            if ((double)value > 0)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, v, v, 0xFF));
            }
            else
            {
                // Negative values keep red at full and lower green and blue, so −15 gives (255,
                // 165, 165).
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
