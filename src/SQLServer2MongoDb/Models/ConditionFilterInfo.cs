namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// One condition of a sub-query converter: the sub-query row whose right column (a mapping
    /// Index of the sub-query) equals the parent row's left column (a mapping Index of the parent)
    /// is taken. An operator index of 1 on the next condition ends the chain at this row.
    /// </summary>
    public class ConditionFilterInfo
    {
        public int ConditionLeftSelectedValue { get; set; }
        public int ConditionOperatorSelectedIndex { get; set; }
        public int ConditionRightSelectedValue { get; set; }
    }
}
