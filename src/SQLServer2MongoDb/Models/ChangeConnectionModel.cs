using System;
using System.Collections.ObjectModel;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// One connection used by several queries, in the list that changes it for all of them at
    /// once: a source (SrcConnection) or a destination (DestConnection) of the kind TypeVal.
    /// </summary>
    public class ChangeConnectionModel : BaseModel
    {
        public string Detail { get; set; }
        public string Location { get; set; }
        public int TypeVal { get; set; }
        public SQLConnectionModelUI SrcConnection { get; set; }
        public MongoDBConnectionModelUI DestConnection { get; set; }
        public ObservableCollection<OperationComboboxItemList<Guid>> QueryList { get; set; } = new ObservableCollection<OperationComboboxItemList<Guid>>();
    }
}
