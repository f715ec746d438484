/*
 * Checks binary handling: a varbinary source column mapped to the Binary field type is not flagged
 * as an error field once checked, and RowInfoHelper reads a Mongo binary value back as a plain
 * byte array.
 */
using MongoDB.Bson;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using Xunit;

namespace ObdeNix.Report.Tests
{
    public class EngineSlipTests
    {
        [Fact]
        public void BinaryColumnMappedToBinaryNeedsNoConverter()
        {
            var column = new MappingColumnInfo { SQLColumnName = "photo", SQLColumnDataType = "varbinary", SelectedFieldDataTypeItemText = "Binary" };
            column.IsChecked = true;
            Assert.False(column.IsErrorField);
        }

        [Fact]
        public void MongoBinaryFieldIsReadAsBytes()
        {
            var column = new MappingColumnInfo { SQLColumnName = "photo", SQLColumnDataType = "Binary" };
            var document = new BsonDocument("photo", new BsonBinaryData(new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, RowInfoHelper.GetMongoDataValue(document, column));
        }
    }
}
