using System;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A table, sheet or collection in the tree of a connection page. Selecting it (IsSelected,
    /// bound from the tree item) hands it to the connection, which takes its Name.
    /// </summary>
    public class CustomTreeViewNode : BaseModel
    {
        private bool _isSelected;
        private Action<CustomTreeViewNode> _onSelected;

        public string Name { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                if (value)
                {
                    _onSelected?.Invoke(this);
                }
            }
        }

        public static CustomTreeViewNode Make(string name, Action<CustomTreeViewNode> onSelected)
        {
            return new CustomTreeViewNode() { Name = name, _onSelected = onSelected };
        }
    }
}
