/*
 * A modal prompt: the constructor shows the question and a preselected default answer. OK stores
 * the typed text in Answer and returns true, while Cancel returns false.
 */
using System.Windows;

namespace NexoRachmistrzOpisyKPiR
{
    public partial class InputDialogWindow : Window
    {
        public string Answer { get; private set; }

        public InputDialogWindow(string question, string defaultAnswer = "")
        {
            InitializeComponent();
            lblQuestion.Text = question;
            txtAnswer.Text = defaultAnswer;
            txtAnswer.Focus();
            txtAnswer.SelectAll();
        }

        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            Answer = txtAnswer.Text;
            // Answer is set before DialogResult because setting DialogResult closes a window
            // opened with ShowDialog. On Cancel, Answer is never assigned and stays null.
            this.DialogResult = true;
        }

        private void BtnDialogCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
