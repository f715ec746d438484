/*
 * Empty model base that only inherits from BindableBase and adds no members.
 */
using SQLServer2MongoDb.Base;
namespace SQLServer2MongoDb.Models {
    public class BaseModel : BindableBase {
        public BaseModel() {
        }
    }
}
