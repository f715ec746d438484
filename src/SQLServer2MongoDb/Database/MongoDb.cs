using MongoDB.Driver;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// One database of a MongoDB server, as MongoDbHelper.ConnectMongoDb opens it.
    /// </summary>
    public class MongoDb
    {
        public IMongoDatabase db;
        private MongoClient _client;

        public MongoDb(MongoClient client, string databaseName)
        {
            _client = client;
            db = client.GetDatabase(databaseName);
        }

        public MongoDbCollection GetCollection(string collectionName)
        {
            return new MongoDbCollection(this, db.GetCollection<MongoDB.Bson.BsonDocument>(collectionName));
        }

        /// <summary>
        /// The pooled connections stay open for the next use of the same connection.
        /// </summary>
        public void Close()
        {
            db = null;
        }

        /// <summary>
        /// Also closes the pooled connections of this query's client, which ends any read still
        /// running on them.
        /// </summary>
        public void CloseForce()
        {
            db = null;
            if (_client != null)
            {
                ClusterRegistry.Instance.UnregisterAndDisposeCluster(_client.Cluster);
                _client = null;
            }
        }
    }
}
