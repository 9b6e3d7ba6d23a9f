/*
 * Turns a sequence of filters into a catalog query string, one term per filter in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters
{
    internal static class CumulusQueryBuilder
    {

        /// <summary>
        /// Each term has the form {GUID} symbol value, and each term after the first is joined by
        /// its own operator. There is no grouping, so A, then B with Or, then C with And gives A ||
        /// B &amp;&amp; C. An empty sequence gives an empty string.
        /// </summary>
        internal static string ConstructQuerystring(IEnumerable<CumulusFieldFilter> filters)
        {
            var sb = new StringBuilder();

            bool firstFilter = true;
            foreach (var filter in filters)
            {
                if (!firstFilter)
                {
                    switch (filter.Operator)
                    {
                        case CumulusFieldFilter.FilterOperator.And:
                            sb.Append(" && ");
                            break;
                        case CumulusFieldFilter.FilterOperator.Or:
                            sb.Append(" || ");
                            break;
                        default:
                            throw new NotSupportedException(string.Format("Unknown logical operator: {0}",
                                                                          filter.Operator));
                    }
                }

                // Values are inserted without quoting or escaping. For field abc with Contains and
                // "beach", the term is {abc} ? beach.
                sb.Append(string.Format("{{{0}}} {1} {2}", filter.Field.Guid, filter.Symbol, FormatValue(filter.Value)));

                firstFilter = false;
            }

            return sb.ToString();
        }

        internal static string FormatValue(object value)
        {
            // Strings pass through unchanged. Numbers below use the invariant culture, so 1.5
            // renders as 1.5 whatever the server's culture.
            var valueAsString = value as string;
            if (valueAsString != null)
                return valueAsString;
            // Only the date is kept, so any time of day is dropped.
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is int)
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (value is long)
                return ((long)value).ToString(CultureInfo.InvariantCulture);
            if (value is float)
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (value is decimal)
                return ((decimal)value).ToString(CultureInfo.InvariantCulture);
            if (value is double)
                return ((double)value).ToString(CultureInfo.InvariantCulture);

            // Null yields null, which string.Format renders as nothing, so a HasValue filter
            // without a value ends with its bare symbol.
            if (value == null)
                return null;

            return value.ToString();
        }

    }
}
