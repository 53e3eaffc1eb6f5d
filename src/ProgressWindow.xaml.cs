/*
 * WPF window whose code-behind only loads the layout declared in its XAML markup.
 */
using System.Windows;

namespace GameInstaller
{
    /// <summary>
    /// ProgressWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            // Without this generated call, none of the XAML-declared content would be created.
            InitializeComponent();
        }
    }
}
