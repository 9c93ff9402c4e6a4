/*
 * Adds LINQ filters for the request cache that stay composable on IQueryable. NotExpired and
 * Expired split rows at the same threshold, so for one "now" value each row falls into exactly one
 * of them, and a row created exactly at the threshold counts as not expired.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    internal static class RequestCacheQueries
    {
        public static IQueryable<RequestCache> NotSent(this IQueryable<RequestCache> query)
        {
            return query.Where(x => !x.IsSent);
        }

        public static IQueryable<RequestCache> NotExpired(this IQueryable<RequestCache> query, DateTime now)
        {
            var threshold = TtlThreshold(now);
            return query.Where(x => x.CreatedDateTime >= threshold);
        }

        public static IQueryable<RequestCache> Expired(this IQueryable<RequestCache> query, DateTime now)
        {
            var threshold = TtlThreshold(now);
            return query.Where(x => x.CreatedDateTime < threshold);
        }

        /// <summary>
        /// For example, if QueueTtlHours were 24 and now were 10:00, rows created before 10:00 the
        /// previous day would be expired.
        /// </summary>
        private static DateTime TtlThreshold(DateTime now)
        {
            return now.AddHours(-Constants.OfflineQueueLimits.QueueTtlHours);
        }
    }
}
