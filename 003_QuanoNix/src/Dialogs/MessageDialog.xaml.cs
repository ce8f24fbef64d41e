/*
 * Shows a message window whose visible buttons come from a MessageButtons bit set, and records
 * which button closed it. The constructor binds the window to itself, then collapses every button
 * whose flag is absent. Each click handler stores its button in ButtonPressed and sets
 * DialogResult, which closes a window opened with ShowDialog. Only Cancel gives false, so callers
 * read ButtonPressed to tell Yes, No and Ok apart.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using CommonWPF.Localization;

namespace QuanoNix.Dialogs
{
    #region MessageButtons
    /// <summary>
    /// Flags lets values combine, e.g. Yes | No = 0x3 shows two buttons; None shows no button.
    /// </summary>
    [Flags]
    public enum MessageButtons { None = 0, Yes = 0x1, No = 0x2, Cancel = 0x4, Ok = 0x8, }
    #endregion

    public partial class MessageDialog : Window
    {
        #region public properties
        /// <summary>
        /// Stays None, the default, if the window closes without any button click.
        /// </summary>
        public MessageButtons ButtonPressed { get; set; }
        public LocText LocText { get { return _locText; } }
        #endregion

        #region private fields
        private MessageButtons _messageButtons;
        private LocText _locText;
        #endregion

        #region 初始化
        public MessageDialog(Window owner, string title,
            string message,
            MessageButtons messageButtons,
            LocText locText)
        {
            InitializeComponent();
            Owner = owner;
            // Binding to itself lets the XAML read LocText and the other properties.
            DataContext = this;
            _messageButtons = messageButtons;
            _locText = locText;
            Title = title;
            MessageTextBlock.Text = message;
            // With Yes | No = 0x3, 0x3 & No = 0x2 keeps No visible, while 0x3 & Cancel = 0
            // collapses Cancel, which then takes no layout space.
            if ((_messageButtons & MessageButtons.No) != MessageButtons.No)
                Button_No.Visibility = Visibility.Collapsed;
            if ((_messageButtons & MessageButtons.Yes) != MessageButtons.Yes)
                Button_Yes.Visibility = Visibility.Collapsed;
            if ((_messageButtons & MessageButtons.Cancel) != MessageButtons.Cancel)
                Button_Cancel.Visibility = Visibility.Collapsed;
            if ((_messageButtons & MessageButtons.Ok) != MessageButtons.Ok)
                Button_Ok.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region 按鈕事件
        /// <summary>
        /// 取消按下處理
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed = MessageButtons.Cancel;
            // Setting DialogResult closes the dialog and becomes the ShowDialog return value.
            DialogResult = false;
        }

        /// <summary>
        /// OK按下處理
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed = MessageButtons.Ok;
            DialogResult = true;
        }

        /// <summary>
        /// YES按下處理
        /// </summary>
        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed = MessageButtons.Yes;
            DialogResult = true;
        }

        /// <summary>
        /// NO按下處理
        /// </summary>
        private void No_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed = MessageButtons.No;
            // No returns true like Yes and Ok, so only ButtonPressed distinguishes them.
            DialogResult = true;
        }
        #endregion
    }
}
