/*
 * Shows a window whose title and ContentTextBox text come from the two constructor arguments, set
 * after InitializeComponent.
 */
namespace welrilin.launcher
{
    using System.Windows;

    /// <summary>
    /// 選択してコピーできる読み取り専用テキストを表示するダイアログ
    /// </summary>
    public partial class TextBoxDialog : Window
    {
        public TextBoxDialog(string title, string text)
        {
            InitializeComponent();
            Title = title;
            ContentTextBox.Text = text;
        }
    }
}
