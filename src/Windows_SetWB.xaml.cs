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
        /// Clicking the image radio button closes this window.
        /// </summary>
        private void ImagesRadioButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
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
