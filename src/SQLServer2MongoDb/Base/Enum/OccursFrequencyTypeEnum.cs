namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Whether a scheduled day runs the query once or repeatedly
    /// (QueryScheduleModel.OccursFrequencyType).
    /// </summary>
    public enum OccursFrequencyTypeEnum
    {
        Once,
        Every
    }
}
