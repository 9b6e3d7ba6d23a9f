/*
 * Describes one field condition in a catalog query: the field, the value, the comparison, whether
 * it is negated, and how it joins the filter before it. Symbol turns the comparison and negation
 * into the operator text the query builder places between field and value. Equality compares
 * content, which lets filter collections find and remove matching filters.
 */
using System;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Filters
{
    public class CumulusFieldFilter : IEquatable<CumulusFieldFilter>
    {
        public enum FilterCondition
        {
            /// <summary>
            /// Checks whether the entire value searched for is found in the target field
            /// </summary>
            Equals,
            /// <summary>
            /// Checks whether the value searched for is found in any part of the target field
            /// </summary>
            Contains,
            /// <summary>
            /// Checks whether the beginning of the target field contains the value. Search is case insensitive
            /// </summary>
            StartsWith,
            HasValue,
            SimilarTo,
            GreaterThan,
            LessThan,
            GreaterThanOrEqual,
            LessThanOrEqual
        }

        /// <summary>
        /// The query builder ignores the operator of the first filter in a sequence.
        /// </summary>
        public enum FilterOperator
        {
            And,
            Or
        }

        /// <summary>
        /// Leaves Field null, so it must be set before the filter is compared or turned into a
        /// query, both of which read its GUID.
        /// </summary>
        public CumulusFieldFilter()
        { }

        public CumulusFieldFilter(CumulusField field, object value, FilterCondition condition = FilterCondition.Equals, FilterOperator filterOperator = FilterOperator.And)
        {
            this.Field = field;
            this.Value = value;
            this.Condition = condition;
            this.Operator = filterOperator;
        }

        /// <summary>
        /// The field to search in
        /// </summary>
        public CumulusField Field { get; set; }

        /// <summary>
        /// The relationship between the value and the target field's values
        /// </summary>
        public FilterCondition Condition { get; set; }

        /// <summary>
        /// The value to search for
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Negate the search condition
        /// </summary>
        public bool Negation { get; set; }

        /// <summary>
        /// How to combine this operator with other operators
        /// </summary>
        public FilterOperator Operator { get; set; }

        public string Symbol
        {
            get
            {
                // Text conditions gain a leading ! when negated. The ordering comparisons instead
                // switch to their complement: a negated GreaterThan becomes <= and a negated
                // LessThanOrEqual becomes >.
                switch(Condition)
                {
                    case FilterCondition.Equals:
                        return Negation ? "!=" : "==";
                    case FilterCondition.Contains:
                        return Negation ? "!?" : "?";
                    case FilterCondition.StartsWith:
                        return Negation ? "!^" : "^";
                    case FilterCondition.HasValue:
                        return Negation ? "!*" : "*";
                    case FilterCondition.SimilarTo:
                        return Negation ? "!~" : "~";
                    case FilterCondition.GreaterThan:
                        return Negation ? "<=" : ">";
                    case FilterCondition.LessThan:
                        return Negation ? ">=" : "<";
                    case FilterCondition.GreaterThanOrEqual:
                        return Negation ? "<" : ">=";
                    case FilterCondition.LessThanOrEqual:
                        return Negation ? ">" : "<=";
                    // Reached only for values cast to the enum that are not among its declared
                    // members.
                    default:
                        throw new Exception(string.Format("Unsupported condition: {0}", Condition));
                }
            }
        }

        public bool Equals(CumulusFieldFilter other)
        {
            // Fields match by GUID rather than by reference, and values by object.Equals, so a
            // boxed int 5 equals another int 5 but not a long 5. CumulusFieldFilterCollection
            // relies on this for Contains and Remove.
            return Field.Guid.Equals(other.Field.Guid) && object.Equals(Value, other.Value) && Condition == other.Condition && Negation == other.Negation && Operator == other.Operator;
        }
    }

}
