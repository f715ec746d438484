/*
 * Bindable models for API keys, users and user groups, plus a selectable wrapper of a group for
 * choice lists. Each of the three main models raises a property-change notification from every
 * setter. Each offers Clone to build a new instance through those setters, and CopyFrom to
 * overwrite the editable fields of an existing instance while keeping its Id. ApiKey adds IsValid,
 * which checks that a key has an owner and either never expires or has a positive expiry value.
 */
using SQLServer2MongoDb.Base;
using System;


namespace ObdeNix.Report.Models
{
    public class ApiKey : ValidateBindableBase
    {
        private Guid _id = Guid.Empty;
        private Guid? _userId;
        private string _token;
        /// <summary>
        /// New keys start active and never expiring, with an ExpriedTime of 30 that only matters
        /// once IsForever is false.
        /// </summary>
        private bool _active = true;
        private bool _isForever = true;
        private int? _expriedTime = 30;

        /// <summary>
        /// Set when the object is constructed; Clone does not copy it, so a clone carries its own
        /// construction time.
        /// </summary>
        public DateTime CreatedTime { get; set; } = DateTime.Now;
        public Guid Id
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }
        public string Token
        {
            get { return _token; }
            set
            {
                _token = value;
                OnPropertyChanged("Token");
            }
        }
        public bool IsForever
        {
            get { return _isForever; }
            set
            {
                _isForever = value;
                OnPropertyChanged("IsForever");

            }
        }
        public int? ExpriedTime
        {
            get { return _expriedTime; }
            set
            {
                _expriedTime = value;
                OnPropertyChanged("ExpriedTime");

            }
        }
        public Guid? UserId
        {
            get { return _userId; }
            set
            {
                _userId = value;
                OnPropertyChanged("UserId");
            }
        }
        public bool Active
        {
            get { return _active; }
            set
            {

                _active = value;
                OnPropertyChanged("Active");

            }
        }

        /// <summary>
        /// Copies Id along with the editable fields, unlike CopyFrom.
        /// </summary>
        public ApiKey Clone()
        {
            return new ApiKey
            {
                Id = Id,
                Token = _token,
                UserId = _userId,
                Active = _active,
                IsForever = _isForever,
                ExpriedTime = _expriedTime
            };
        }
        /// <summary>
        /// Writes the backing fields directly, so none of the setters' change notifications fire
        /// and bound views are not told. Id and CreatedTime keep their current values.
        /// </summary>
        public void CopyFrom(ApiKey other)
        {
            this._token = other.Token;
            this._userId = other.UserId;
            this._active = other.Active;
            this._isForever = other.IsForever;
            this._expriedTime = other.ExpriedTime;

        }
        /// <summary>
        /// Rules, in order: no UserId fails; IsForever passes; otherwise ExpriedTime must have a
        /// value above zero. A key with a UserId, IsForever false and ExpriedTime 30 is valid; the
        /// same key with ExpriedTime 0 or null is not.
        /// </summary>
        public bool IsValid()
        {
            if (!_userId.HasValue)
                return false;

            if (_isForever)
                return true;

            if (!_expriedTime.HasValue || _expriedTime.Value <= 0)
                return false;

            return true;
        }
    }

    public class User : ValidateBindableBase
    {
        private Guid _id = Guid.Empty;
        private string _username;
        private string _password;
        private Guid? _groupId;
        private bool _active = true;

        public Guid Id
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }
        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                OnPropertyChanged("Username");
            }
        }
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }
        public Guid? GroupId
        {
            get { return _groupId; }
            set
            {
                _groupId = value;
                OnPropertyChanged("GroupId");
            }
        }
        public bool Active
        {
            get { return _active; }
            set
            {
                
                _active = value;
                OnPropertyChanged("Active");

            }
        }

        public User Clone()
        {
            return new User
            {
                Id = Id,
                Username = _username,
                Password = _password,
                GroupId = _groupId,
                Active = _active
            };
        }
        /// <summary>
        /// Reads the other object's fields directly and, like ApiKey.CopyFrom, skips the setters,
        /// so no notifications fire and Id is kept.
        /// </summary>
        public void CopyFrom(User other)
        {
            this._password = other._password;
            this._username = other._username;
            this._groupId = other._groupId;
            this._active = other._active;
        }
    }

    public class UserGroup : ValidateBindableBase
    {
        private Guid _id = Guid.Empty;
        private string _code;
        private string _name;
        private bool _active = true;
        public Guid Id
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }
        public string Code
        {
            get { return _code; }
            set
            {
                _code = value;
                OnPropertyChanged("Code");
            }
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }
        public bool Active
        {
            get { return _active; }
            set
            {

                _active = value;
                OnPropertyChanged("Active");

            }
        }

        public UserGroup Clone()
        {
            return new UserGroup
            {
                Id = Id,
                Code = _code,
                Name = _name,
                Active = _active
            };
        }
        /// <summary>
        /// Copies Code, Name and Active only; Id stays as it was and no notifications fire.
        /// </summary>
        public void CopyFrom(UserGroup other)
        {
            this._code = other._code;
            this._name = other._name;
            this._active = other._active;
        }
    }
    /// <summary>
    /// Choice-list entry holding a group's Id and Name with a selection flag; only IsSelected
    /// notifies on change.
    /// </summary>
    public class SelectUserGroup : SQLServer2MongoDb.Models.BaseModel
    {
        private bool _isSelected;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsSelected
         {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
        /// <summary>
        /// Starts unselected.
        /// </summary>
        public SelectUserGroup(UserGroup userGroup)
        {
            this.Id = userGroup.Id;
            this.Name = userGroup.Name;
        }
        /// <summary>
        /// Copies the selection state too, so an edited list can be built from another without
        /// touching the source entries.
        /// </summary>
        public SelectUserGroup(SelectUserGroup userGroup)
        {
            this.Id = userGroup.Id;
            this.Name = userGroup.Name;
            this.IsSelected = userGroup.IsSelected;
        }
        /// <summary>
        /// Leaves Id empty, Name null and IsSelected false.
        /// </summary>
        public SelectUserGroup()
        {
        }
    }
}
