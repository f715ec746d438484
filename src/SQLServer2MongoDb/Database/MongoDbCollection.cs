using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// One collection of a MongoDb, with the reads and writes of the engine. db and collection
    /// are handed to compiled scripts.
    /// </summary>
    public class MongoDbCollection
    {
        public MongoDb db;
        public IMongoCollection<BsonDocument> collection;

        public MongoDbCollection(MongoDb mongoDb, IMongoCollection<BsonDocument> mongoCollection)
        {
            db = mongoDb;
            collection = mongoCollection;
        }

        /// <summary>
        /// Builds the filter of a key dictionary from GetFindQueryParms: plain keys must all
        /// match, a key prefixed "or__12_" matches on its own instead, and a key prefixed
        /// "cv__1N_" (N = 3 + compare type) matches its value as text, ignoring case.
        /// </summary>
        private static FilterDefinition<BsonDocument> CreateFilter(Dictionary<string, object> keys)
        {
            var builder = Builders<BsonDocument>.Filter;
            var andFilters = new List<FilterDefinition<BsonDocument>>();
            var orFilters = new List<FilterDefinition<BsonDocument>>();
            foreach (var key in keys)
            {
                string field = key.Key;
                bool isCompareValue = field.StartsWith("cv__1");
                if (isCompareValue)
                {
                    field = field.Substring(field.IndexOf('_', "cv__1".Length) + 1);
                }
                bool isOr = field.StartsWith("or__12_");
                if (isOr)
                {
                    field = field.Substring("or__12_".Length);
                }

                var filter = isCompareValue
                    ? builder.Regex(field, new BsonRegularExpression("^" + Regex.Escape(key.Value.ToString()) + "$", "i"))
                    : builder.Eq(field, BsonValue.Create(key.Value));
                if (isOr)
                {
                    orFilters.Add(filter);
                }
                else
                {
                    andFilters.Add(filter);
                }
            }

            var result = andFilters.Count > 0 ? builder.And(andFilters) : builder.Empty;
            if (orFilters.Count > 0)
            {
                orFilters.Insert(0, result);
                result = builder.Or(orFilters);
            }
            return result;
        }

        /// <summary>
        /// Reads the documents the cursor yields until the query is stopped.
        /// </summary>
        private static List<BsonDocument> ReadAll(QueryServiceInfomation queryService, IAsyncCursor<BsonDocument> cursor)
        {
            var items = new List<BsonDocument>();
            using (cursor)
            {
                while ((queryService == null || queryService.IsRunning) && cursor.MoveNext())
                {
                    items.AddRange(cursor.Current);
                }
            }
            return items;
        }

        public List<BsonDocument> Find(QueryServiceInfomation queryService, FilterDefinition<BsonDocument> filter, List<string> fields)
        {
            var projection = Builders<BsonDocument>.Projection.Include(fields[0]);
            for (int i = 1; i < fields.Count; i++)
            {
                projection = projection.Include(fields[i]);
            }
            return ReadAll(queryService, collection.Find(filter).Project<BsonDocument>(projection).ToCursor());
        }

        public List<BsonDocument> FindAll(Dictionary<string, object> keys)
        {
            return collection.Find(CreateFilter(keys)).ToList();
        }

        /// <summary>
        /// where is a JSON filter, or a JSON array of aggregation stages; null reads every
        /// document. sortColumn, when given, sorts ascending on that field.
        /// </summary>
        public List<BsonDocument> FindAll(QueryServiceInfomation queryService, string where, string sortColumn = null)
        {
            if (where != null && where.TrimStart().StartsWith("["))
            {
                var stages = new List<BsonDocument>();
                foreach (var stage in BsonSerializer.Deserialize<BsonArray>(where))
                {
                    stages.Add(stage.AsBsonDocument);
                }
                if (!string.IsNullOrEmpty(sortColumn))
                {
                    stages.Add(new BsonDocument("$sort", new BsonDocument(sortColumn, 1)));
                }
                return ReadAll(queryService, collection.Aggregate(PipelineDefinition<BsonDocument, BsonDocument>.Create(stages)));
            }

            var find = collection.Find(string.IsNullOrWhiteSpace(where) ? new BsonDocument() : BsonDocument.Parse(where));
            if (!string.IsNullOrEmpty(sortColumn))
            {
                find = find.Sort(Builders<BsonDocument>.Sort.Ascending(sortColumn));
            }
            return ReadAll(queryService, find.ToCursor());
        }

        public BsonDocument FindOne(Dictionary<string, object> keys)
        {
            return collection.Find(CreateFilter(keys)).FirstOrDefault();
        }

        public void InsertOne(BsonDocument document)
        {
            collection.InsertOne(document);
        }

        public void InsertMultipleSync(List<BsonDocument> documents, QueryViewModel query)
        {
            collection.InsertMany(documents);
        }

        public UpdateResult UpdateOne(ObjectId id, BsonDocument set)
        {
            return collection.UpdateOne(Builders<BsonDocument>.Filter.Eq("_id", id), new BsonDocument("$set", set));
        }

        public UpdateResult UpdateMulti(List<ObjectId> ids, BsonDocument set)
        {
            return collection.UpdateMany(Builders<BsonDocument>.Filter.In("_id", ids), new BsonDocument("$set", set));
        }

        public DeleteResult DeleteOne(ObjectId id)
        {
            return collection.DeleteOne(Builders<BsonDocument>.Filter.Eq("_id", id));
        }

        public void SaveMultiple(List<UpdateOneModel<BsonDocument>> models, QueryViewModel query)
        {
            collection.BulkWrite(models);
        }

        /// <summary>
        /// An upsert of the row on its keys: update fields are set on every save, insert-only
        /// fields and created_at only when the document is created.
        /// </summary>
        public UpdateOneModel<BsonDocument> CreateUpdateOnModel(QueryServiceInfomation.RowInfo row, Dictionary<string, object> keys, QueryViewModel query)
        {
            var set = new BsonDocument();
            var setOnInsert = new BsonDocument();
            foreach (var column in row.ColumnDatas)
            {
                string field = column.D.SelectedFieldItemText;
                if (!column.D.IsChecked || set.Contains(field) || setOnInsert.Contains(field))
                {
                    continue;
                }
                if (column.D.IsUpdateChecked && field != "_id")
                {
                    set.Add(field, BsonValue.Create(column.MongoDataValue));
                }
                else if (column.D.IsInsertChecked)
                {
                    setOnInsert.Add(field, BsonValue.Create(column.MongoDataValue));
                }
            }
            if (query.InsertAndUpdateInfo.EnableTimestamp)
            {
                if (!set.Contains("updated_at"))
                {
                    set.Add("updated_at", DateTime.UtcNow);
                }
                if (!set.Contains("created_at") && !setOnInsert.Contains("created_at"))
                {
                    setOnInsert.Add("created_at", DateTime.UtcNow);
                }
            }

            var update = new BsonDocument();
            if (set.ElementCount > 0)
            {
                update.Add("$set", set);
            }
            if (setOnInsert.ElementCount > 0)
            {
                update.Add("$setOnInsert", setOnInsert);
            }
            return new UpdateOneModel<BsonDocument>(CreateFilter(keys), update) { IsUpsert = true };
        }
    }
}
