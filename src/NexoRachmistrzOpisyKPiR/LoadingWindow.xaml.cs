/*
 * A WPF window whose only code loads its layout from the paired XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;


namespace NexoRachmistrzOpisyKPiR
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            // Without this call the window opens empty.
            this.InitializeComponent();
        }
    }
}
