namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// How often a query schedule repeats (QueryScheduleModel.FrequencyType).
    /// </summary>
    public enum FrequencyTypeEnum
    {
        Daily,
        Weekly,
        Monthly
    }
}
