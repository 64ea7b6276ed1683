/*
 * Joins every bound value into one string for a multi-binding. The converter parameter is the
 * separator, and ", " is used when no parameter is given. Each value is formatted with
 * string.Format, so a null entry becomes an empty piece and the separators around it stay in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Markup;


namespace calbelor.common
{

    /// <summary>
    /// 文字列を結合するコンバーダ
    /// </summary>
    public sealed class StringConcatConverter: MarkupExtension, IMultiValueConverter
    {
        // クラスをシングルトン化する
        private static StringConcatConverter _instance;


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new StringConcatConverter());
        }


        #region IMultiValueConverter メンバ

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // 引数複数必須
            if (values == null || values.Length < 1)
            {
                // A null or empty values array is rejected with an exception instead of returning
                // an empty string.
                throw new ArgumentException("StringConcatConverterは一つ以上の引数をとります");
            }

            // セパレータ
            string separator = (parameter == null) ? ", " : string.Format("{0}", parameter);

            var strings = new List<string>();
            foreach (var v in values)
            {
                // Example: values 3, null and "a" with parameter "/" give "3//a".
                strings.Add(string.Format("{0}", v));
            }

            // 文字列を結合して返却する
            return string.Join(separator, strings);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
