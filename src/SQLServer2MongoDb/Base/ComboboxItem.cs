namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// A combo box entry: the Value behind the displayed Text.
    /// </summary>
    public class ComboboxItem<T>
    {
        public T Value { get; set; }

        public string Text { get; set; }

        public static ComboboxItem<T> Make(T value, string text)
        {
            return new ComboboxItem<T>() { Value = value, Text = text };
        }
    }
}
