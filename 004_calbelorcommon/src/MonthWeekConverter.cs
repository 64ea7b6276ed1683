/*
 * Produces a Japanese comparison caption by choosing the compared period from the bound integer
 * and the wording from a string converter parameter. Value 0 compares with the previous month, 1
 * with the previous week, 2 with the previous year, 3 with the previous day and 4 with the last
 * day. Each of these periods uses the same codes, 1 to 7 plus 31, 32, 41 and 42. Value 5 returns
 * one fixed caption whatever the parameter. Any other integer, or a value that is not a boxed int,
 * gives an empty string. ConvertBack ignores its value and maps codes to month captions.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;


namespace calbelor.common
{

    /// <summary>
    /// 月週切替コンバーダ
    /// </summary>
    [ValueConversion(sourceType: typeof(double), targetType: typeof(double))]
    public sealed class MonthWeekConverter : MarkupExtension, IValueConverter
    {
        // クラスをシングルトン化する
        private static MonthWeekConverter _instance;


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new MonthWeekConverter());
        }

        #region IValueConverter メンバ

        /// <summary>
        /// Lookups are plain string equality on the parameter, so the order of the else-if checks
        /// does not change the result. A code must match exactly, so "03" or " 1" is not "1".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed int qualifies. A long, a double or the text "0" skips every branch and
            // yields the empty string at the end.
            if (value is int)
            {
                var monthWeek = (Int32)value;

                // 月
                if (monthWeek == 0)
                {
                    // Month codes: 1 is the comparison, 2 the period itself, 3 and 4 up and down,
                    // 31 and 41 customer count up and down, 32 and 42 occupancy up and down, 5 the
                    // plain ratio, 6 the best two up, and 7 the difference.
                    if ((String)parameter == "1")
                    {
                        // Example: value 0 with parameter "1" gives the previous-month comparison
                        // caption, while value 1 with the same "1" gives the previous-week one.
                        return "前月比較";
                    }
                    else if ((String)parameter == "2")
                    {
                        return "前月";
                    }
                    else if ((String)parameter == "3")
                    {
                        return "前月比アップ";
                    }
                    else if ((String)parameter == "31")
                    {
                        return "前月比客数アップ";
                    }
                    else if ((String)parameter == "41")
                    {
                        return "前月比客数ダウン";
                    }
                    else if ((String)parameter == "32")
                    {
                        return "前月比占有率アップ";
                    }
                    else if ((String)parameter == "42")
                    {
                        return "前月比占有率ダウン";
                    }
                    else if ((String)parameter == "4")
                    {
                        return "前月比ダウン";
                    }
                    else if ((String)parameter == "5")
                    {
                        return "前月比";
                    }
                    else if ((String)parameter == "6")
                    {
                        return "前月比UPベスト２";
                    }
                    else if ((String)parameter == "7")
                    {
                        return "先月差分";
                    }
                    else
                    {
                        // Any other parameter, including null, falls here and gets the
                        // worst-two-down caption, so an unknown code still shows a caption instead
                        // of an empty string.
                        return "前月比Downワースト２";
                    }
                }
                // 週
                else if (monthWeek == 1)
                {
                    // The week block uses the same codes as the month block. It checks 4 before
                    // 31, which changes only the order of the checks, not the result.
                    if ((String)parameter == "1")
                    {
                        return "前週比較";
                    }
                    else if ((String)parameter == "2")
                    {
                        return "前週";
                    }
                    else if ((String)parameter == "3")
                    {
                        return "前週比アップ";
                    }
                    else if ((String)parameter == "4")
                    {
                        return "前週比ダウン";
                    }
                    else if ((String)parameter == "31")
                    {
                        // Example: value 1 with "31" returns the week caption for a rise in
                        // customer count.
                        return "前週比客数アップ";
                    }
                    else if ((String)parameter == "41")
                    {
                        return "前週比客数ダウン";
                    }
                    else if ((String)parameter == "32")
                    {
                        return "前週比占有率アップ";
                    }
                    else if ((String)parameter == "42")
                    {
                        return "前週比占有率ダウン";
                    }
                    else if ((String)parameter == "5")
                    {
                        return "前週比";
                    }
                    else if ((String)parameter == "6")
                    {
                        return "前週比UPベスト２";
                    }
                    else if ((String)parameter == "7")
                    {
                        return "先週差分";
                    }
                    else
                    {
                        // Unknown or null codes in the week block get the worst-two-down caption
                        // here, as in the month block.
                        return "前週比Downワースト２";
                    }
                }
                else if (monthWeek == 2)
                {
                    // The year block uses the same codes and fallback. Code 7 uses a different
                    // word for the previous year than the other year captions do.
                    if ((String)parameter == "1")
                    {
                        return "前年比較";
                    }
                    else if ((String)parameter == "2")
                    {
                        return "前年";
                    }
                    else if ((String)parameter == "3")
                    {
                        return "前年比アップ";
                    }
                    else if ((String)parameter == "31")
                    {
                        return "前年比客数アップ";
                    }
                    else if ((String)parameter == "41")
                    {
                        return "前年比客数ダウン";
                    }
                    else if ((String)parameter == "32")
                    {
                        return "前年比占有率アップ";
                    }
                    else if ((String)parameter == "42")
                    {
                        return "前年比占有率ダウン";
                    }
                    else if ((String)parameter == "4")
                    {
                        return "前年比ダウン";
                    }
                    else if ((String)parameter == "5")
                    {
                        return "前年比";
                    }
                    else if ((String)parameter == "6")
                    {
                        return "前年比UPベスト２";
                    }
                    else if ((String)parameter == "7")
                    {
                        // Example: value 2 with "7" returns this difference caption instead of one
                        // built on the 前年 wording.
                        return "去年差分";
                    }
                    else
                    {
                        return "前年比Downワースト２";
                    }
                }
                else if (monthWeek == 3)
                {
                    // The day block uses the same codes and fallback, with the previous day as the
                    // compared period.
                    if ((String)parameter == "1")
                    {
                        return "前日比較";
                    }
                    else if ((String)parameter == "2")
                    {
                        return "前日";
                    }
                    else if ((String)parameter == "3")
                    {
                        return "前日比アップ";
                    }
                    else if ((String)parameter == "31")
                    {
                        return "前日比客数アップ";
                    }
                    else if ((String)parameter == "41")
                    {
                        return "前日比客数ダウン";
                    }
                    else if ((String)parameter == "32")
                    {
                        return "前日比占有率アップ";
                    }
                    else if ((String)parameter == "42")
                    {
                        return "前日比占有率ダウン";
                    }
                    else if ((String)parameter == "4")
                    {
                        return "前日比ダウン";
                    }
                    else if ((String)parameter == "5")
                    {
                        return "前日比";
                    }
                    else if ((String)parameter == "6")
                    {
                        return "前日比UPベスト２";
                    }
                    else if ((String)parameter == "7")
                    {
                        return "先日差分";
                    }
                    else
                    {
                        return "前日比Downワースト２";
                    }
                }
                else if (monthWeek == 4)
                {
                    // The last-day block uses the same codes and fallback, comparing against the
                    // last day.
                    if ((String)parameter == "1")
                    {
                        // Example: value 4 with "1" returns the last-day comparison caption, and
                        // with "2" the caption for the last day itself.
                        return "末日比較";
                    }
                    else if ((String)parameter == "2")
                    {
                        return "末日";
                    }
                    else if ((String)parameter == "3")
                    {
                        return "末日比アップ";
                    }
                    else if ((String)parameter == "4")
                    {
                        return "末日比ダウン";
                    }
                    else if ((String)parameter == "31")
                    {
                        return "末日比客数アップ";
                    }
                    else if ((String)parameter == "41")
                    {
                        return "末日比客数ダウン";
                    }
                    else if ((String)parameter == "32")
                    {
                        return "末日比占有率アップ";
                    }
                    else if ((String)parameter == "42")
                    {
                        return "末日比占有率ダウン";
                    }
                    else if ((String)parameter == "5")
                    {
                        return "末日比";
                    }
                    else if ((String)parameter == "6")
                    {
                        return "末日比UPベスト２";
                    }
                    else if ((String)parameter == "7")
                    {
                        return "末日差分";
                    }
                    else
                    {
                        return "末日比Downワースト２";
                    }
                }
                else if (monthWeek == 5)
                {
                    // Value 5 ignores the parameter entirely and always returns the target-period
                    // ratio caption.
                    return "対象期間比";
                }
            }
            // Reached for any int outside 0 to 5 and for every value that is not an int, including
            // null.
            return "";
        }

        /// <summary>
        /// Reads neither value nor targetType. It returns a month caption chosen only by the
        /// parameter, so it follows the month block of Convert instead of inverting anything.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Code 1 returns a longer wording than Convert gives for month code 1, so the two
            // methods do not round-trip that caption.
            if ((String)parameter == "1")
            {
                return "前月との比較";
            }
            else if ((String)parameter == "2")
            {
                return "前月";
            }
            else if ((String)parameter == "3")
            {
                return "前月比アップ";
            }
            else if ((String)parameter == "4")
            {
                return "前月比ダウン";
            }
            else if ((String)parameter == "31")
            {
                return "前月比客数アップ";
            }
            else if ((String)parameter == "41")
            {
                return "前月比客数ダウン";
            }
            else if ((String)parameter == "32")
            {
                return "前月比占有率アップ";
            }
            else if ((String)parameter == "42")
            {
                return "前月比占有率ダウン";
            }
            else if ((String)parameter == "5")
            {
                return "前月比";
            }
            else if ((String)parameter == "6")
            {
                return "前月比UPベスト２";
            }
            else
            {
                // Code 7 has no branch here, so it gets the worst-two-down caption, as unknown and
                // null codes do.
                return "前月比Downワースト２";
            }
        }

        #endregion
    }
}
