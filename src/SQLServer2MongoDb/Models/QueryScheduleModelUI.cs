using Newtonsoft.Json;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Settings;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A query's schedule with the times it leads to. The next run time is kept per query in its
    /// detail file (AppSetting.GetQueryDetailSetting), so every copy of the query shares it.
    /// Runs fall on days counted from the day the next time is worked out: every
    /// FrequencyDailyEveryDays days (daily), every FrequencyWeeklyDays weeks (weekly), or on the
    /// FrequencyMonthlySelectedDays of every FrequencyMonthlyDays-th month, in the
    /// FrequencyMonthlySelectedYears when any are picked (monthly). On such a day the query runs
    /// once at OccursOnceAt, or every OccursEveryMinute minutes from OccursEveryStartingTime to
    /// OccursEveryEndingTime.
    /// </summary>
    public class QueryScheduleModelUI : QueryScheduleModel
    {
        private Action<bool> _onErrorValueChanged;

        public QueryScheduleModelUI(Action<bool> onErrorValueChanged)
        {
            _onErrorValueChanged = onErrorValueChanged;
        }

        public override void ErrorValueChanged(bool isError)
        {
            _onErrorValueChanged?.Invoke(isError);
        }

        /// <summary>
        /// A schedule that is off is always valid; one that is on needs its counts in range.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation => !Enable || Validator.TryValidateObject(this, new ValidationContext(this), null, true);

        public void CopyFrom(QueryScheduleModelUI src)
        {
            Enable = src.Enable;
            FrequencyType = src.FrequencyType;
            FrequencyDailyEveryDays = src.FrequencyDailyEveryDays;
            FrequencyWeeklyDays = src.FrequencyWeeklyDays;
            FrequencyMonthlyDays = src.FrequencyMonthlyDays;
            FrequencyMonthlySelectedDays = new ObservableCollection<int>(src.FrequencyMonthlySelectedDays);
            FrequencyMonthlySelectedYears = new ObservableCollection<int>(src.FrequencyMonthlySelectedYears);
            OccursFrequencyType = src.OccursFrequencyType;
            OccursOnceAt = src.OccursOnceAt;
            OccursEveryMinute = src.OccursEveryMinute;
            OccursEveryStartingTime = src.OccursEveryStartingTime;
            OccursEveryEndingTime = src.OccursEveryEndingTime;
            SkipNextSyncTime = src.SkipNextSyncTime;
        }

        /// <summary>
        /// Whether any saved schedule setting differs from src.
        /// </summary>
        public bool IsChange2(QueryScheduleModelUI src)
        {
            return JsonConvert.SerializeObject(this) != JsonConvert.SerializeObject(src);
        }

        #region next process time
        /// <summary>
        /// The next run time of the query; worked out from now when none is kept.
        /// </summary>
        public DateTime? GetNextProcessTime(Guid queryId)
        {
            var detail = AppSetting.Instance.GetQueryDetailSetting(queryId);
            if (detail.NextProcessTime == null && Enable)
            {
                detail.NextProcessTime = CalcNextProcessTime(DateTime.Now);
            }
            return detail.NextProcessTime;
        }

        public void SetNextProcessTime(DateTime? time, Guid queryId)
        {
            AppSetting.Instance.GetQueryDetailSetting(queryId).NextProcessTime = time;
        }

        /// <summary>
        /// The query is due when its next run time has come.
        /// </summary>
        public bool IsMatch(Guid queryId)
        {
            return Enable && GetNextProcessTime(queryId) <= DateTime.Now;
        }

        /// <summary>
        /// Moves the next run time past now, before the due run starts.
        /// </summary>
        public void CalcToDayNextProcessTime(Guid queryId)
        {
            SetNextProcessTime(CalcNextProcessTime(DateTime.Now), queryId);
        }

        /// <summary>
        /// The first run time after from, or null when none falls in the next ten years.
        /// </summary>
        public DateTime? CalcNextProcessTime(DateTime from)
        {
            for (var day = from.Date; day < from.Date.AddYears(10); day = day.AddDays(1))
            {
                if (!IsRunDay(day, from.Date))
                {
                    continue;
                }
                var time = GetTimeOfDay(day, from);
                if (time != null)
                {
                    return time;
                }
            }
            return null;
        }

        private bool IsRunDay(DateTime day, DateTime firstDay)
        {
            switch (FrequencyType)
            {
                case FrequencyTypeEnum.Weekly:
                    return (day - firstDay).Days % (7 * Math.Max(1, FrequencyWeeklyDays)) == 0;
                case FrequencyTypeEnum.Monthly:
                    var months = (day.Year - firstDay.Year) * 12 + day.Month - firstDay.Month;
                    var days = FrequencyMonthlySelectedDays.Count > 0 ? FrequencyMonthlySelectedDays.ToList() : new[] { firstDay.Day }.ToList();
                    return months % Math.Max(1, FrequencyMonthlyDays) == 0 && days.Contains(day.Day)
                        && (FrequencyMonthlySelectedYears.Count == 0 || FrequencyMonthlySelectedYears.Contains(day.Year));
                default:
                    return (day - firstDay).Days % Math.Max(1, FrequencyDailyEveryDays ?? 1) == 0;
            }
        }

        /// <summary>
        /// The first run time of day that is after from.
        /// </summary>
        private DateTime? GetTimeOfDay(DateTime day, DateTime from)
        {
            if (OccursFrequencyType == OccursFrequencyTypeEnum.Once)
            {
                var once = day + (OccursOnceAt ?? day).TimeOfDay;
                return once > from ? once : (DateTime?)null;
            }
            var start = day + (OccursEveryStartingTime ?? day).TimeOfDay;
            var end = day + (OccursEveryEndingTime ?? day.AddDays(1).AddSeconds(-1)).TimeOfDay;
            for (var time = start; time <= end; time = time.AddMinutes(Math.Max(1, OccursEveryMinute ?? 60)))
            {
                if (time > from)
                {
                    return time;
                }
            }
            return null;
        }
        #endregion
    }
}
