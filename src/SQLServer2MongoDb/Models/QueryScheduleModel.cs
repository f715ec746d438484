/*
 * Holds one query's schedule settings for binding: whether it is enabled, a daily, weekly or
 * monthly frequency, and either a single run time or a repeat interval between a start and end
 * time. Setters raise change notifications, and the nullable setters replace null with a default,
 * so a cleared input falls back to a usable value. Required and Range attributes mark the numeric
 * fields for validation through the base class. Days and Years supply picker choices and are kept
 * out of JSON.
 */
using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace SQLServer2MongoDb.Models
{
    public class QueryScheduleModel : ValidateBindableBase
    {
        #region private properties
        private bool _enable;
        private FrequencyTypeEnum _frequencyType;
        /// <summary>
        /// Defaults to running every day; the setter keeps this field from becoming null.
        /// </summary>
        private int? _frequencyDailyEveryDays = 1;
        private int _frequencyWeeklyDays = 2;
        private int _frequencyMonthlyDays = 2;
        private ObservableCollection<int> _frequencyMonthlySelectedDays = new ObservableCollection<int>();
        private ObservableCollection<int> _frequencyMonthlySelectedYears = new ObservableCollection<int>();
        private OccursFrequencyTypeEnum _occursFrequencyType;
        private DateTime? _occursOnceAt = new DateTime(2021, 5, 5, 0, 0, 0);
        /// <summary>
        /// Sixty minutes is the repeat interval used when none is given.
        /// </summary>
        private int? _occursEveryMinutes = 60;
        /// <summary>
        /// The default window runs from 00:00:00 to 23:59:59, covering a whole day.
        /// </summary>
        private DateTime? _occursEveryStartingTime = new DateTime(2021, 5, 5, 0, 0, 0);
        private DateTime? _occursEveryEndingTime = new DateTime(2021, 5, 5, 23, 59, 59);
        private bool _skipNextSyncTime;
        /// <summary>
        /// Choices 1 through 31 for the monthly day picker.
        /// </summary>
        private int[] _days = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31 };
        #endregion
        public bool Enable
        {
            get { return _enable; }
            set { _enable = value; OnPropertyChanged(nameof(Enable)); }
        }

        public FrequencyTypeEnum FrequencyType
        {
            get { return _frequencyType; }
            set { _frequencyType = value; OnPropertyChanged(nameof(FrequencyType)); }
        }

        [Required]
        [Range(1, int.MaxValue)]
        public int? FrequencyDailyEveryDays
        {
            get { return _frequencyDailyEveryDays; }
            // Null becomes 1, so Required never fails from this setter, while Range still rejects
            // 0 or negative values.
            set { _frequencyDailyEveryDays = value == null ? 1 : value; OnPropertyChanged(nameof(FrequencyDailyEveryDays)); }
        }

        [Required]
        [Range(1, int.MaxValue)]
        public int FrequencyWeeklyDays
        {
            get { return _frequencyWeeklyDays; }
            set { _frequencyWeeklyDays = value; OnPropertyChanged(nameof(FrequencyWeeklyDays)); }
        }

        [Required]
        [Range(1, int.MaxValue)]
        public int FrequencyMonthlyDays
        {
            get { return _frequencyMonthlyDays; }
            set { _frequencyMonthlyDays = value; OnPropertyChanged(nameof(FrequencyMonthlyDays)); }
        }

        public OccursFrequencyTypeEnum OccursFrequencyType
        {
            get { return _occursFrequencyType; }
            set { _occursFrequencyType = value; OnPropertyChanged(nameof(OccursFrequencyType)); }
        }

        public DateTime? OccursOnceAt
        {
            get { return _occursOnceAt; }
            // A cleared value becomes today's date at midnight.
            set { _occursOnceAt = value == null ? DateTime.Today : value; OnPropertyChanged(nameof(OccursOnceAt)); }
        }

        [Required]
        [Range(1, int.MaxValue)]
        public int? OccursEveryMinute
        {
            get { return _occursEveryMinutes; }
            // A cleared value falls back to 60, matching the field's initial default.
            set { _occursEveryMinutes = value == null ? 60 : value; OnPropertyChanged(nameof(OccursEveryMinute)); }
        }

        public DateTime? OccursEveryStartingTime
        {
            get { return _occursEveryStartingTime; }
            // A cleared starting time becomes midnight today.
            set { _occursEveryStartingTime = value == null ? DateTime.Today : value; OnPropertyChanged(nameof(OccursEveryStartingTime)); }
        }

        public DateTime? OccursEveryEndingTime
        {
            get { return _occursEveryEndingTime; }
            // A cleared ending time takes the current date and time, not midnight like the
            // starting time.
            set { _occursEveryEndingTime = value == null ? DateTime.Now : value; OnPropertyChanged(nameof(OccursEveryEndingTime)); }
        }

        public bool SkipNextSyncTime
        {
            get { return _skipNextSyncTime; }
            set { _skipNextSyncTime = value; OnPropertyChanged(nameof(SkipNextSyncTime)); }
        }

        public ObservableCollection<int> FrequencyMonthlySelectedDays
        {
            get { return _frequencyMonthlySelectedDays; }
            set { _frequencyMonthlySelectedDays = value; OnPropertyChanged(nameof(FrequencyMonthlySelectedDays)); }
        }
        public ObservableCollection<int> FrequencyMonthlySelectedYears
        {
            get { return _frequencyMonthlySelectedYears; }
            set { _frequencyMonthlySelectedYears = value; OnPropertyChanged(nameof(FrequencyMonthlySelectedYears)); }
        }

        [JsonIgnore]
        public int[] Days { get { return _days; } set { _days = value; OnPropertyChanged(nameof(Days)); } }
        [JsonIgnore]
        public List<int> Years
        {
            // A new list is built on every read, starting at a fixed year and stopping before the
            // current year plus 30; if the current year is Y, the last entry is Y + 29.
            get
            {
                List<int> result = new List<int>();
                for (int i = 2025; i < DateTime.Now.Year + 30; i++)
                {
                    result.Add(i);
                }

                return result;
            }
        }


    }
}
