/*
 * Dialog that shows each given string as a radio button in mainContainer. The confirm handler
 * stores the checked button's content in SelectedItem and closes, refusing while none is checked.
 * The other handler closes without touching SelectedItem, so the caller sees null unless a choice
 * was confirmed or the property was set from outside.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for ChooseListWindow.xaml
    /// </summary>
    public partial class ChooseListWindow : Window
    {
        public string SelectedItem { get; set; }

        public ChooseListWindow(List<string> items, string title)
        {
            InitializeComponent();
            this.Title = title;
            foreach ( var item in items)
            {
                // Radio buttons in the same panel share one implicit group, so checking one clears
                // the others.
                var radio = new RadioButton();
                radio.Height = 30;
                radio.Content = item;
                radio.Tag = item;
                radio.Margin = new Thickness(15, 5, 15, 5);
                this.mainContainer.Children.Add(radio);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Reset first so a failed attempt leaves null; if several were checked, the last one
            // in the panel wins.
            SelectedItem = null;
            foreach (var item in this.mainContainer.Children)
            {
                if (item is RadioButton)
                {
                    if ((item as RadioButton).IsChecked == true )
                    {
                        SelectedItem = (item as RadioButton).Content.ToString();
                    }
                }
            }
            if (SelectedItem == null)
            {
                MessageBox.Show("Please select at least one item ");
                return;
            }
            this.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
