/*
 * Unit tests of model logic that need no server. DataIntegrityModel turns its field filters into
 * either a Mongo filter or a dictionary of SQL parameters. SQLConnectionModelUI writes an order
 * value into query or URL text in the literal form of each server kind. QueryScheduleModelUI
 * computes the next run time. MakeIntegrity supplies one numeric filter, one date filter, one text
 * filter and a deleted-flag field, so both filter forms are compared on the same input.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xunit;

namespace ObdeNix.Report.Tests
{
    public class ModelTests
    {
        private static DataIntegrityModel MakeIntegrity()
        {
            var model = new DataIntegrityModel { AddFieldToCollection = true, DeletedField = "removed" };
            // Filter values are given as text, and the results below show them typed: "5" becomes
            // the long 5, the date string becomes a DateTime, and "X1" stays a string.
            model.Filters.Add(new DataIntegrityFilterModel { Field = "qty", Operator = "gt", Value = "5" });
            model.Filters.Add(new DataIntegrityFilterModel { Field = "created", Operator = "lt", Value = "2024-03-05" });
            model.Filters.Add(new DataIntegrityFilterModel { Field = "code", Operator = "ne", Value = "X1" });
            return model;
        }

        [Fact]
        public void DataIntegrity_MongoFilter_TypesValuesAndLeavesOutFlaggedRecords()
        {
            // Passing true gives the Mongo form. Rendering it with the BsonDocument serializer
            // gives a plain document that can be compared field by field.
            var filter = MakeIntegrity().GetQueryFilter(true);

            var rendered = filter.Render(new RenderArgs<BsonDocument>(BsonDocumentSerializer.Instance, BsonSerializer.SerializerRegistry));
            // The deleted field adds a $ne true condition. That excludes flagged documents, while
            // documents that lack the field still match.
            var expected = new BsonDocument
            {
                { "qty", new BsonDocument("$gt", 5L) },
                { "created", new BsonDocument("$lt", new BsonDateTime(new DateTime(2024, 3, 5))) },
                { "code", new BsonDocument("$ne", "X1") },
                { "removed", new BsonDocument("$ne", true) },
            };
            Assert.Equal(expected, rendered);
        }

        [Fact]
        public void DataIntegrity_SqlFilter_KeysCarryTheOperatorAndTheFlagValue()
        {
            // Passing an int gives the SQL form. Each key is the operator wrapped in underscores,
            // then '_3', then the field: gt on qty gives '_gt__3qty'. The deleted field is
            // compared with 1.
            var filter = MakeIntegrity().GetQueryFilter(1);

            Assert.Equal(new Dictionary<string, object>
            {
                { "_gt__3qty", 5L },
                { "_lt__3created", new DateTime(2024, 3, 5) },
                { "_ne__3code", "X1" },
                { "_ne__3removed", 1 },
            }, filter);
            // A model with no filters and no deleted field gives an empty dictionary.
            Assert.Empty(new DataIntegrityModel().GetQueryFilter(1));
        }

        /// <summary>
        /// Each case holds the server kind, whether the text is a URL, the order value, the text
        /// with placeholders, and the expected result. SQL Server doubles the quote and keeps the
        /// backslash. MySQL doubles both. Oracle wraps the date in TO_TIMESTAMP with milliseconds.
        /// Numbers are written bare.
        /// </summary>
        public static TheoryData<int, bool, object, string, string> OrderValueCases => new TheoryData<int, bool, object, string, string>
        {
            // An API URL: values escaped, [toOrderDate] is the end of the order value's day.
            { (int)ServerTypeEnum.API, true, new DateTime(2024, 3, 5, 10, 20, 30), "https://h/x?from=[orderValue]&to=[toOrderDate]", "https://h/x?from=2024-03-05T10%3A20%3A30&to=2024-03-05T23%3A59%3A59" },
            { (int)ServerTypeEnum.SQLServer, false, new DateTime(2024, 3, 5, 10, 20, 30), "WHERE d > [orderValue]", "WHERE d > '2024-03-05 10:20:30.000'" },
            { (int)ServerTypeEnum.Oracle, false, new DateTime(2024, 3, 5, 10, 20, 30), "WHERE d > [orderValue]", "WHERE d > TO_TIMESTAMP('2024-03-05 10:20:30.000', 'YYYY-MM-DD HH24:MI:SS.FF3')" },
            { (int)ServerTypeEnum.SQLServer, false, "O'Neil\\", "WHERE n > [orderValue]", "WHERE n > 'O''Neil\\'" },
            { (int)ServerTypeEnum.MySQL, false, "O'Neil\\", "WHERE n > [orderValue]", "WHERE n > 'O''Neil\\\\'" },
            { (int)ServerTypeEnum.MySQL, false, 42L, "WHERE id > [orderValue]", "WHERE id > 42" },
        };

        [Theory]
        [MemberData(nameof(OrderValueCases))]
        public void FormatOrderValue_WritesTheValueInTheFormOfEachServerKind(int serverType, bool isUrl, object orderValue, string text, string expected)
        {
            // Only ServerType is set, and the constructor callback is null.
            var connection = new SQLConnectionModelUI(null) { ServerType = serverType };

            Assert.Equal(expected, connection.FormatOrderValue(orderValue, text, isUrl));
        }

        [Fact]
        public void GetFormatOrderValue_WithoutAQuery_FillsOnlyTheCurrentDate()
        {
            var connection = new SQLConnectionModelUI(null) { ServerType = (int)ServerTypeEnum.API, ServerName = "https://h/x?from=[orderValue]&to=[toNowDate]" };

            // With a null order value, [orderValue] stays as written and [toNowDate] becomes the
            // current date. Only the date prefix is compared, so anything written after it does
            // not affect the check.
            var url = connection.GetFormatOrderValue(null, connection.ServerName, true);

            Assert.StartsWith("https://h/x?from=[orderValue]&to=" + DateTime.Now.ToString("yyyy-MM-dd"), url);
        }

        /// <summary>
        /// Each case holds the schedule, the time to compute from, and the expected next run. The
        /// times of day come from the time part of the DateTime fields; their date part does not
        /// set the result.
        /// </summary>
        public static TheoryData<QueryScheduleModelUI, DateTime, DateTime> ScheduleCases => new TheoryData<QueryScheduleModelUI, DateTime, DateTime>
        {
            // Every 2 days at 08:00: today's time has passed, so two days on.
            { new QueryScheduleModelUI(null) { FrequencyDailyEveryDays = 2, OccursOnceAt = new DateTime(2021, 1, 1, 8, 0, 0) }, new DateTime(2024, 3, 5, 9, 0, 0), new DateTime(2024, 3, 7, 8, 0, 0) },
            // Every 30 minutes from 08:00 to 18:00: the next step today, then tomorrow's first.
            { new QueryScheduleModelUI(null) { OccursFrequencyType = OccursFrequencyTypeEnum.Every, OccursEveryMinute = 30, OccursEveryStartingTime = new DateTime(2021, 1, 1, 8, 0, 0), OccursEveryEndingTime = new DateTime(2021, 1, 1, 18, 0, 0) }, new DateTime(2024, 3, 5, 9, 10, 0), new DateTime(2024, 3, 5, 9, 30, 0) },
            { new QueryScheduleModelUI(null) { OccursFrequencyType = OccursFrequencyTypeEnum.Every, OccursEveryMinute = 30, OccursEveryStartingTime = new DateTime(2021, 1, 1, 8, 0, 0), OccursEveryEndingTime = new DateTime(2021, 1, 1, 18, 0, 0) }, new DateTime(2024, 3, 5, 18, 0, 0), new DateTime(2024, 3, 6, 8, 0, 0) },
            // Weekly, every 2 weeks.
            { new QueryScheduleModelUI(null) { FrequencyType = FrequencyTypeEnum.Weekly, FrequencyWeeklyDays = 2, OccursOnceAt = new DateTime(2021, 1, 1, 8, 0, 0) }, new DateTime(2024, 3, 5, 9, 0, 0), new DateTime(2024, 3, 19, 8, 0, 0) },
            // Monthly on the 1st and 20th, only in 2025.
            { new QueryScheduleModelUI(null) { FrequencyType = FrequencyTypeEnum.Monthly, FrequencyMonthlyDays = 1, FrequencyMonthlySelectedDays = new ObservableCollection<int> { 1, 20 }, FrequencyMonthlySelectedYears = new ObservableCollection<int> { 2025 }, OccursOnceAt = new DateTime(2021, 1, 1, 8, 0, 0) }, new DateTime(2024, 12, 25, 9, 0, 0), new DateTime(2025, 1, 1, 8, 0, 0) },
        };

        [Theory]
        [MemberData(nameof(ScheduleCases))]
        public void Schedule_NextProcessTime_FollowsTheFrequencyAndTheTimesOfDay(QueryScheduleModelUI schedule, DateTime from, DateTime expected)
        {
            // A run exactly at the given time is not returned. At 18:00, which is the ending time,
            // the next run is 08:00 on the next day, while 09:10 gives 09:30 on the same day.
            Assert.Equal(expected, schedule.CalcNextProcessTime(from));
        }
    }
}
