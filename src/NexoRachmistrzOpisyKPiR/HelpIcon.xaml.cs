using System.Windows;
using System.Windows.Input;

namespace NexoRachmistrzOpisyKPiR
{
    /// <summary>
    /// Interaction logic for HelpIcon.xaml
    /// </summary>
    public partial class HelpIcon
    {
        public HelpIcon()
        {
            InitializeComponent();
        }

        public object PopupContent
        {
            get => GetValue(PopupContentProperty);
            set => SetValue(PopupContentProperty, value);
        }
        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(nameof(PopupContent), typeof(object), typeof(HelpIcon));

        /// <summary>
        /// Content is copied into DataContext on every click, so a PopupContent change shows up at
        /// the next opening.
        /// </summary>
        void IconBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // DataContext ustawiany przed otwarciem (IsOpen = true),
            // żeby zawartość okienka pokazała bieżącą treść
            HelpPopup.DataContext = PopupContent;

            HelpPopup.IsOpen = true;
            // Marks the click handled so it does not bubble up to parent controls.
            e.Handled = true;
        }
    }
}
