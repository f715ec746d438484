/*
 * Lets the user browse the converter function code of other mapped fields and copy one to the
 * clipboard. The query box lists the current query first. It then lists each other open query tab
 * that has at least one field whose converter content is non-empty and whose selected field text
 * is not blank. Choosing a query fills the field box with those fields, and choosing a field shows
 * its function header and body in two text boxes. The constructor fills the boxes before attaching
 * the selection handlers, so the first fill is driven by explicit calls rather than by events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ViewAnotherConvertFunctionWindow.xaml
    /// </summary>
    public partial class ViewAnotherConvertFunctionWindow : Window
    {
        QueryViewModel _query;
        MappingColumnInfo _column;
        public ViewAnotherConvertFunctionWindow(QueryViewModel query, MappingColumnInfo column)
        {
            InitializeComponent();
            _query = query;
            _column = column;
            InitializeCombobox();
            // The handlers are attached only after InitializeCombobox has run, so setting
            // SelectedIndex there raises no handler call; that method calls
            // UpdateWhenQuerySelectionChange itself instead.
            queryCombobox.SelectionChanged += QueryCombobox_SelectionChanged;
            fieldCombobox.SelectionChanged += FieldCombobox_SelectionChanged;
        }

        private void FieldCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HandleFieldChange();
        }

        private void QueryCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateWhenQuerySelectionChange();
        }

        private void InitializeCombobox()
        {
            var queryNameList = new List<ComboboxItem<Guid>>();
            queryNameList.Add(ComboboxItem<Guid>.Make(_query.Query.Id, _query.Query.DisplayName));
            try
            {
                if (Global.LayoutViewModel.QueryTabs != null)
                {
                    foreach (var fromQuery in Global.LayoutViewModel.QueryTabs)
                    {
                        bool hasContent = false;
                        
                        // Skipped because the current query was already added as the first entry.
                        if (fromQuery.Query.Id == _query.Query.Id)
                            continue;
                        foreach (var item in fromQuery.MappingInfo.MappingColumnInfos)
                        {
                            // This is the same filter UpdateWhenQuerySelectionChange applies, so
                            // another query is listed only if it yields at least one field.
                            if (item.ConverterFunction != null && !string.IsNullOrEmpty(item.ConverterFunction.Content) && !string.IsNullOrWhiteSpace(item.SelectedFieldItemText))
                            {
                                hasContent = true;
                                break;
                            }
                        }
                        if(hasContent)
                            queryNameList.Add(ComboboxItem<Guid>.Make(fromQuery.Query.Id, fromQuery.Query.DisplayName));
                    }
                }
            }
            catch { }
            queryCombobox.ItemsSource = queryNameList;
            queryCombobox.SelectedIndex = 0;
            
            UpdateWhenQuerySelectionChange();
        }

        void UpdateWhenQuerySelectionChange()
        {
            // Clearing first means a missing query or a query without matching fields leaves the
            // field box empty rather than showing the previous query's fields.
            fieldCombobox.ItemsSource = null;
            fieldCombobox.SelectedIndex = -1;
            var item = queryCombobox.SelectedItem as ComboboxItem<Guid>;
            if (item == null)
                return;
            QueryViewModel targetQuery = GetSelectedQueryModel(item.Value);
            if (targetQuery == null)
                return;
            var fieldNameList = new List<ComboboxItemMT<string>>();
            foreach (var item2 in targetQuery.MappingInfo.MappingColumnInfos)
            {
                if (item2.ConverterFunction != null && !string.IsNullOrEmpty(item2.ConverterFunction.Content) && !string.IsNullOrWhiteSpace(item2.SelectedFieldItemText))
                {
                    // Only within the current query, the column being edited is left out, matched
                    // by field text; any other column of that query with the same text is left out
                    // too.
                    if (targetQuery.Query.Id == _query.Query.Id && item2.SelectedFieldItemText == _column.SelectedFieldItemText)
                        continue;
                    ComboboxItemMT<string> comboboxItem = new ComboboxItemMT<string>();
                    comboboxItem.Text = item2.SelectedFieldItemText;
                    comboboxItem.Value = item2.ConverterFunction.Content;
                    // ExData carries the function header, which HandleFieldChange puts above the
                    // body.
                    comboboxItem.ExData = item2.ConverterFunction.Header;
                    fieldNameList.Add(comboboxItem);
                }
            }
            fieldCombobox.ItemsSource = fieldNameList;
            // With no fields, index -1 makes HandleFieldChange leave both text boxes blank.
            fieldCombobox.SelectedIndex = fieldNameList.Count > 0 ? 0 : -1;
            HandleFieldChange();
        }

        void HandleFieldChange()
        {
            // Both boxes are cleared before any early return, so an empty selection never leaves
            // stale text.
            contentTextBox.Text = "";
            headerFunction.Text = "";
            if (fieldCombobox.SelectedIndex == -1)
            {
                return;
            }
            var item = fieldCombobox.SelectedItem as ComboboxItemMT<string>;
            if (item == null)
            {
                return;
            }
            // The header gets a newline and an opening brace, for example a header "Foo(x)" shows
            // as "Foo(x)" then "{", while the body goes in its own box.
            headerFunction.Text = item.ExData.ToString() + "\n{";
            contentTextBox.Text = item.Value;
        }

        /// <summary>
        /// The current query is returned directly; any other id is resolved through the layout view
        /// model.
        /// </summary>
        private QueryViewModel GetSelectedQueryModel(Guid id)
        {
            if(_query.Query.Id == id)
            {
                return _query;
            }
            return Global.LayoutViewModel.FindQueryById(id);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only the body box is copied; the header and brace shown above it are not.
            Clipboard.SetText(contentTextBox.Text);
        }
    }
}
