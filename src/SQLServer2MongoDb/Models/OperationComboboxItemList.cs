namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// An entry that can be ticked for an operation, such as a query whose connection is changed
    /// along with the others.
    /// </summary>
    public class OperationComboboxItemList<T> : BaseModel
    {
        private bool _enableOperationSelect;

        public string Text { get; set; }
        public T Value { get; set; }

        public bool EnableOperationSelect
        {
            get { return _enableOperationSelect; }
            set { _enableOperationSelect = value; OnPropertyChanged(nameof(EnableOperationSelect)); }
        }

        public OperationComboboxItemList(string text, T value, bool enableOperationSelect)
        {
            Text = text;
            Value = value;
            _enableOperationSelect = enableOperationSelect;
        }
    }
}
