/*
 * Dialog that asks the user for a report reason and optional details, and closes with a true or
 * false DialogResult.
 */
using System.Windows;

namespace Evravex.Windows
{
    public partial class PlayerReportDialog : Window
    {
        public PlayerReportDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Uses the string Tag of the selected ComboBoxItem and falls back to "other" when nothing
        /// is selected or the Tag is not a string.
        /// </summary>
        public string Reason => ReasonBox.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string value } ? value : "other";
        public string? Details => string.IsNullOrWhiteSpace(DetailsBox.Text) ? null : DetailsBox.Text.Trim();

        private void Cancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        private void Send_Click(object sender, RoutedEventArgs e)
            => DialogResult = true;
    }
}
