/*
 * Window hosting the template generator: it binds a new GenerateTemplateViewModel, which loads
 * saved OpenAI settings when created, and copies a clicked Label's text to the clipboard.
 */
using ObdeNix.Report.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObdeNix.Report.Windows
{
    /// <summary>
    /// Interaction logic for GenerateTemplate.xaml
    /// </summary>
    public partial class GenerateTemplate : Window
    {
        public GenerateTemplate()
        {
            InitializeComponent();
            DataContext = new GenerateTemplateViewModel();
        }
        private void Label_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Clipboard.SetText((sender as Label).Content.ToString());
        }
    }
}
