/*
 * Checks the handlers that compute a value from a row: regex match and replace over a field,
 * lambda expressions over row fields, and the bounded Damerau-Levenshtein distance. Each handler
 * is made from a row reader and then called with a row and a field name.
 */
using System;
using System.Collections.Generic;
using NReco.PivotData.Input.Value;
using NReco.PivotData.Tool;
using Xunit;

namespace NReco.PivotData.Tests
{
    public class ValueHandlerTests
    {
        /// <summary>
        /// name gives the regex targets, price is a decimal and qty an int.
        /// </summary>
        static readonly IDictionary<string, object> Row = new Dictionary<string, object> {
            { "name", "order-2023-17" }, { "price", 2.5m }, { "qty", 4 }, { "city", "Paris" } };

        [Fact]
        public void RegexHandlersMatchAndReplace()
        {
            // When a field is given to the constructor, the handler reads it and ignores the field
            // passed in ("x"). With null it reads the passed field, here city, and Paris does not
            // match.
            Assert.Equal(true, new RegexMatchValue("^order", "name").IsMatchHandler(TestData.GetValue)(Row, "x"));
            Assert.Equal(false, new RegexMatchValue("^order", null).IsMatchHandler(TestData.GetValue)(Row, "city"));

            // A group named value makes the handler return that group; without one it returns the
            // whole match, and no match gives null.
            Assert.Equal("2023", new RegexMatchValue(@"-(?<value>\d+)-", "name").MatchHandler(TestData.GetValue)(Row, "x"));
            Assert.Equal("-17", new RegexMatchValue(@"-\d+$", "name").MatchHandler(TestData.GetValue)(Row, "x"));
            Assert.Null(new RegexMatchValue(@"\d", null).MatchHandler(TestData.GetValue)(Row, "city"));

            // Every match is replaced, so both digit runs become *.
            Assert.Equal("order-*-*", new RegexReplaceValue(@"\d+", "*", "name").ReplaceHandler(TestData.GetValue)(Row, "x"));
        }

        /// <summary>
        /// price * qty is 2.5 * 4 = 10; Row and row both name the row, giving 2.5 + 4 * 2 = 10.5; a
        /// string plus a number joins as text; price 2.5 is not above 3, so the result is low.
        /// </summary>
        [Theory]
        [InlineData("price * qty", 10)]
        [InlineData("Row[\"price\"] + row[\"qty\"] * 2", 10.5)]
        [InlineData("city + \"/\" + qty", "Paris/4")]
        [InlineData("qty >= 4", true)]
        [InlineData("price > 3 ? \"high\" : \"low\"", "low")]
        public void LambdaExpressionReadsRowFields(string expr, object expected)
        {
            var handler = new LambdaExpressionValue(expr).LambdaHandler(TestData.GetValue);
            var other = new Dictionary<string, object> { { "price", 5m }, { "qty", 1 }, { "city", "Rome" } };
            // Calling the handler first on a row with price 5 checks that nothing from that call
            // carries over, since the ternary would give high for it.
            handler(other, "f");
            // numbers are computed as decimal
            if (expected is double || expected is int)
                expected = Convert.ToDecimal(expected);
            // Attribute arguments cannot be decimal, so expected numbers are written as int or
            // double and converted above; Assert.Equal compares the boxed values, and 10 as an int
            // would not equal 10m.
            Assert.Equal(expected, handler(Row, "f"));
        }

        [Fact]
        public void DamerauLevenshteinDistance()
        {
            // The third argument is the limit on the distance.
            Assert.Equal(0, StringHelper.DamerauLevenshteinDistance("France", "France", 2));
            // An adjacent swap, na to an, counts as one edit.
            Assert.Equal(1, StringHelper.DamerauLevenshteinDistance("Germany", "Germnay", 2));
            // ab to abcd needs two insertions, and 2 is returned although the limit is 1, while
            // Germany to France with limit 2 gives int.MaxValue.
            Assert.Equal(2, StringHelper.DamerauLevenshteinDistance("ab", "abcd", 1));
            Assert.Equal(int.MaxValue, StringHelper.DamerauLevenshteinDistance("Germany", "France", 2));
            // short strings are no closer than their edits
            Assert.Equal(int.MaxValue, StringHelper.DamerauLevenshteinDistance("Germany", "UK", 2));
            // Against an empty string the distance is the other string's length.
            Assert.Equal(2, StringHelper.DamerauLevenshteinDistance("UK", "", 2));
        }
    }
}
