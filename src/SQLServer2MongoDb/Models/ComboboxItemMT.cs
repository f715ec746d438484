namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A chosen field with its options: the key and priority columns of an insert/update step
    /// (Text is the destination field, SelectedIndex the operator, ExData the compared value or
    /// the OR flag of a key), or a converter offered for copying (Value the code, ExData its
    /// header).
    /// </summary>
    public class ComboboxItemMT<T>
    {
        public string Text { get; set; }
        public T Value { get; set; }
        public object ExData { get; set; }
        public int SelectedIndex { get; set; }
    }
}
