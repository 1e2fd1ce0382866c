/*
 * Holds one condition as a property name, an optional alternative name, an operator and a value,
 * and implements ICriterion only as a carrier. Equals does not test plain equality; it decides
 * whether the other filter's condition is matched by this one. Comparable scalars are checked with
 * the other's operator, collections by subset, and a one-item in or notin list against an = or
 * not= scalar. checkIsComparableValue chooses the operator and compareValue applies it. Any
 * exception inside Equals is logged and gives false.
 */
using NHibernate.Criterion;
using NHibernate;
using System;
using System.Collections.Generic;
using NHibernate.SqlCommand;
using NHibernate.Engine;
using Newtonsoft.Json;
using System.Collections;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    public class Filter : ICriterion
    {
        /// <summary>
        /// The operators compareValue can apply; "=" is handled by its default branch.
        /// </summary>
        public static List<String> comparingOperators = new List<String> { "<=", ">=","<",">","=" };
        public String propertyName;
        public String altenativePropertyName;
        public Object value;
        public String @operator;
        public bool isFromTransfromation = false;
        public bool isFilterToBeRemoved = false;
        /// <summary>
        /// Left out of JSON serialization; all other public fields are written.
        /// </summary>
        [JsonIgnore]
        public Type criterionType;


        public Filter()
        {
        }

        public Filter(string propertyName, string @operator, string value)
        {
            this.propertyName = propertyName;
            this.@operator = @operator;
            this.value = value;
        }
        public Filter(string propertyName, string alternativePropertyName, string @operator, string value)
        {
            this.propertyName = propertyName;
            this.value = value;
            this.altenativePropertyName = alternativePropertyName;
            this.@operator = @operator;
        }
        public Filter setPropertyName(string propertyName)
        {
            this.propertyName = propertyName;
            return this;
        }

        public Filter setAlternativePropertyName(string alternativePropertyName)
        {
            this.altenativePropertyName = alternativePropertyName;
            return this ;
        }

        /// <summary>
        /// This filter's value is the left operand: with this.value 10 and value 5, "&lt;=" gives
        /// 10.CompareTo(5) = 1, so false, and "&gt;=" gives true. Any operator not listed, "="
        /// included, falls to equality. Call checkIsComparableValue first, since a non-comparable
        /// this.value makes the cast null and throws.
        /// </summary>
        public bool compareValue(object value, string comparisionOperator)
        {
            switch(comparisionOperator)
            {
                case "<=":
                    return (this.value as IComparable).CompareTo(value)<=0;
                case ">=":
                    return (this.value as IComparable).CompareTo(value) >= 0;
                case ">":
                    return (this.value as IComparable).CompareTo(value) > 0;
                case "<":
                    return (this.value as IComparable).CompareTo(value) < 0;
                default:
                    return (this.value as IComparable).CompareTo(value) == 0;


            }
              
        }

        /// <summary>
        /// Returns true only when both values are IComparable, the types fit, and the operator with
        /// its spaces removed matches a listed one; "&gt; =" becomes "&gt;=". For "in" or "like" it
        /// returns false with an empty comparsionOperator.
        /// </summary>
        public bool checkIsComparableValue(object value,string @operator,out string comparsionOperator)
        {
            comparsionOperator = "";
            if (!((value is IComparable) && (this.value is IComparable)))
                return false;
            // This value's type must accept the other's: int 5 against long 5 fails here and falls
            // through to the later checks.
            if (!this.value.GetType().IsAssignableFrom(value.GetType()))
                return false;
            foreach(String _operator in comparingOperators)
            {

                if (@operator.Replace(" ", "").Equals(_operator))
                {
                    comparsionOperator = _operator;
                    return true;
                }

            }
            return false;
        }

        public override int GetHashCode()
        {

            // Joins value, operator, property and alternative name, so "age" = 5 with no
            // alternative name hashes the string "5|=|age|".
            return (
                String.Join("|",new String[] { this.value?.ToString() + "", this.@operator+"",this.propertyName+"",this.altenativePropertyName+"" })).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            try
            {
                // A null obj casts to null and skips to the final false; a non-Filter obj throws
                // InvalidCastException, which is caught below.
                Filter other = (Filter)obj;
                if (other != null)
                {
                    // Only the main property name must match exactly; the alternative name is
                    // ignored.
                    if (other.propertyName != this.propertyName)
                        return false;
                    // A filter with an empty property name and no value never equals anything, not
                    // even itself.
                    if (other.propertyName.IsNullOrEmpty() && other.value == null)
                        return false;
                    if (this.propertyName.IsNullOrEmpty() && this.value == null)
                        return false;
                    if (other.value == null)    
                        return this.value == null && this.@operator==other.@operator;
                    String comparsionOperator;
                    // Example: other is age >= 18 and this value is 21, so 21.CompareTo(18) >= 0
                    // gives true.
                    if (checkIsComparableValue(other.value,other.@operator, out comparsionOperator))
                    {
                        return compareValue(other.value,comparsionOperator);
                    }


                    // Collection case: true when every item of the other value is in this value,
                    // i.e. the other is a subset. Strings are IEnumerable too, but are left to
                    // the plain equality below.
                    if (other.value is IEnumerable && this.value is IEnumerable && !(other.value is String) && !(this.value is String))
                    {
                        // Example: other [1,2] against this [1,2,3] is true, and [4] is false; an
                        // empty other is always true. This collection is enumerated again for each
                        // of the other's items.
                        IEnumerable otherIEnumerable = ((IEnumerable)other.value);
                        IEnumerable thisIEnumerable = ((IEnumerable)this.value);
                        foreach (Object otherIEnumerableObject in otherIEnumerable)
                        {
                            bool isExists=false;
                            foreach(Object thisIEnumerableObject in thisIEnumerable)
                            {
                                if (thisIEnumerableObject.Equals(otherIEnumerableObject))
                                {
                                    isExists = true;
                                    break;
                                }
                            }
                            if (!isExists)
                                return false;

                        }
                        return true;
                        
                    }
                    else
                    {
                        Object firstValue = null;
                        // other in [5] matches this = 5, because both sides are compared as
                        // strings ("5" and "5"). A list with two items skips this branch and ends
                        // at value.Equals.
                        if (other.value.GetType() != typeof(String) && other.value is IEnumerable && other.@operator.Trim().Equals("in", StringComparison.OrdinalIgnoreCase)
                            &&
                            this.@operator.Trim().Equals("=", StringComparison.OrdinalIgnoreCase)

                            && isSizeIsEqualOne((IEnumerable)other.value,out firstValue))
                        {


                            return firstValue?.ToString()?.Equals(this.value.ToString())??false;

                        }
                        // The mirror case: other notin with one item against this not=.
                        if ((!other.@operator.IsNullOrEmpty()) && other.value.GetType() != typeof(String) && other.value is IEnumerable && other.@operator.Trim().Equals("notin", StringComparison.OrdinalIgnoreCase)
                            &&
                            this.@operator.Trim().Equals("not=", StringComparison.OrdinalIgnoreCase)

                            && isSizeIsEqualOne((IEnumerable)other.value,out firstValue))
                        {


                            return firstValue?.ToString()?.Equals(this.value.ToString()) ?? false;

                        }
                        // The roles are swapped: this holds the one-item in list, and other is the
                        // = scalar.
                        if ((!other.@operator.IsNullOrEmpty()) && this.value.GetType() != typeof(String) && this.value is IEnumerable && other.@operator!=null&& this.@operator.Trim().Equals("in", StringComparison.OrdinalIgnoreCase)
                            &&
                            other.@operator.Trim().Equals("=", StringComparison.OrdinalIgnoreCase)

                            && isSizeIsEqualOne((IEnumerable)this.value,out firstValue))
                        {


                            return firstValue?.ToString()?.Equals(other.value.ToString()) ?? false;

                        }
                        // The roles are swapped for notin: this holds the one-item list, and other
                        // uses not=.
                        if (this.value.GetType() != typeof(String) && this.value is IEnumerable && (!other.@operator.IsNullOrEmpty()) && this.@operator.Trim().Equals("notin", StringComparison.OrdinalIgnoreCase)
                            &&
                            other.@operator.Trim().Equals("not=", StringComparison.OrdinalIgnoreCase)

                            && isSizeIsEqualOne((IEnumerable)this.value,out firstValue))
                        {


                            return firstValue?.ToString()?.Equals(other.value.ToString()) ?? false;

                        }

                    }
                    // The fallback is the value's own Equals, so boxed int 5 and long 5 differ,
                    // and collection objects that reach here compare by their type's Equals.
                    return this.value.Equals(other.value);
                }
            }
            catch (Exception e)
            {
                // Cast failures or null operators that reach Trim or Replace are logged here, and
                // the method then returns false.
                Log.Exception(e);
            }
            return false;

        }
        /// <summary>
        /// Stops at the second item, so long sequences are not fully read. firstValue keeps the
        /// first item even when false is returned for two or more items; it stays null when the
        /// sequence is empty.
        /// </summary>
        public static bool isSizeIsEqualOne(IEnumerable enumerable,out Object firstValue)
        {
            firstValue = null;
            int count = 0;
            foreach (Object obj in enumerable)
            {
                count++;
                if (count > 1)
                {
                    break;
                }
                firstValue = obj;    
            }
            if (count == 1)
                return true;
            else
                return false;
        }
        /// <summary>
        /// All three ICriterion members return null, so a Filter adds no SQL, parameters or
        /// projections of its own.
        /// </summary>
        public SqlString ToSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return null;
        }

        public TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return null;
        }

        public IProjection[] GetProjections()
        {
            return null;
        }
    }
}
