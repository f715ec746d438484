namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// How a sub query's rows relate to their parent row.
    /// </summary>
    public enum ReferencesTypeEnum
    {
        None,
        OneToMany,
        ManyToOne
    }
}
