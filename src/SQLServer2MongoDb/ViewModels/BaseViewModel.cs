/*
 * Common base class for the view models; it adds nothing to BindableBase and has an empty
 * constructor.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace SQLServer2MongoDb.ViewModels {
    public class BaseViewModel : BindableBase {
        public BaseViewModel() {
        }
    }
}
