namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Data type of a MongoDB field, after BsonType plus typed arrays. The names are parsed from
    /// text with Enum.Parse, so they must stay as they are.
    /// </summary>
    public enum FieldDataType
    {
        String,
        Int32,
        Int64,
        Double,
        Decimal,
        Decimal128,
        Boolean,
        DateTime,
        Date,
        Guid,
        ObjectId,
        Binary,
        Timestamp,
        Null,
        Undefined,
        MinKey,
        MaxKey,
        Document,
        BsonRegularExpression,
        BsonJavaScript,
        BsonJavaScriptWithScope,
        BsonSymbol,
        BsonValue,
        StringArray,
        Int32Array,
        Int64Array,
        DoubleArray,
        BooleanArray,
        DateTimeArray,
        ObjectIdArray,
        ObjectArray
    }
}
