using System;
using System.Text.RegularExpressions;

namespace NReco.PivotData.Input.Value {
    public class RegexMatchValue {

        Regex RegEx;
        string FieldName;

        public RegexMatchValue(string regex, string fieldNameToMatch) :
            this(new Regex(regex, RegexOptions.Compiled | RegexOptions.Singleline), fieldNameToMatch)  {
        }
		
        public RegexMatchValue(Regex regex, string fieldNameToMatch) {
            RegEx = regex;
            FieldName = fieldNameToMatch;
        }

        public Func<object, string, object> IsMatchHandler(Func<object, string, object> getValue) {
            return (o, f) => {
                var v = getValue(o, FieldName ?? f);
                return RegEx.IsMatch(Convert.ToString(v));
            };
        }

        /// <summary>
        /// Handler that tries to find a regex value which can be used as dimension field value.
        /// You should use 'value' capture group in the regex if need to use only part of the matching regex (otherwise the whole match will be used) 
        /// </summary>
        /// <param name="getValue">getValue function of the underlying data reader</param>
        /// <returns>new 'GetValue' function</returns>
        public Func<object, string, object> MatchHandler(Func<object, string, object> getValue) {
            return (o, f) => {
                var v = getValue(o, FieldName ?? f);
                var match = RegEx.Match(Convert.ToString(v));
                if (match.Success) {
                    if (match.Groups["value"] != null && match.Groups["value"].Success)
                        return match.Groups["value"].Value;
                    return match.Value;
                }
                return null;
            };
        }

    }

}
