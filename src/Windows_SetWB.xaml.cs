using MeldeRel.Define;
using MeldeRel.UIData;
using System.Windows;

namespace MeldeRel
{
    /// <summary>
    /// Windows_SetWB.xaml 的互動邏輯
    /// </summary>
    public partial class Windows_SetWB : Window
    {
        #region Property
        private CMainUI m_MainUI;
        #endregion

        #region Function
        public Windows_SetWB()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clicking the image radio button keeps its white balance in the settings and closes this
        /// window.
        /// </summary>
        private void ImagesRadioButton_Click(object sender, RoutedEventArgs e)
        {
            m_MainUI.Setting.WhiteBalance = (WhiteBalances)((ImagesRadioButton)sender).Tag;
            this.Close();
        }

        /// <summary>
        /// Checks the button of the white balance in force.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (ImagesRadioButton button in panel_whitebalance.Children)
            {
                button.IsChecked = m_MainUI.Setting.WhiteBalance.Equals(button.Tag);
            }
        }

        /// <summary>
        /// Keeps the new DataContext as CMainUI; any other type leaves m_MainUI null.
        /// </summary>
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            m_MainUI = e.NewValue as CMainUI;
        }
        #endregion

        #region Struct/enum

        #endregion        
    }
}
