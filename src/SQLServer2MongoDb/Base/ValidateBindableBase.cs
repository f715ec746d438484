using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// BindableBase that checks the data annotations ([Required], [Range]) of a property each time
    /// it changes. The errors are shown through INotifyDataErrorInfo, and every check ends with
    /// ErrorValueChanged(HasErrors), which models override to recompute what depends on validity.
    /// Properties without annotations are not checked and raise no ErrorValueChanged.
    /// </summary>
    public class ValidateBindableBase : BindableBase, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        [JsonIgnore]
        public bool HasErrors => _errors.Count > 0;

        public IEnumerable GetErrors(string propertyName)
        {
            return propertyName != null && _errors.TryGetValue(propertyName, out var errors) ? errors : null;
        }

        public virtual void ErrorValueChanged(bool isError)
        {
        }

        public override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            var property = GetType().GetProperties().FirstOrDefault(x => x.Name == propertyName);
            if (property == null || !property.IsDefined(typeof(ValidationAttribute), true))
            {
                return;
            }
            var results = new List<ValidationResult>();
            Validator.TryValidateProperty(property.GetValue(this), new ValidationContext(this) { MemberName = propertyName }, results);
            if (results.Count > 0)
            {
                _errors[propertyName] = results.Select(x => x.ErrorMessage).ToList();
            }
            else
            {
                _errors.Remove(propertyName);
            }
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            ErrorValueChanged(HasErrors);
        }
    }
}
