/*
 * Wraps a data reader's value getter so that each value read is turned into a string and rewritten
 * by a regex replacement. ReplaceHandler builds the wrapped getter, which reads FieldName when it
 * is set and otherwise the field being requested.
 */
using System;
using System.Text.RegularExpressions;

namespace NReco.PivotData.Input.Value {
    public class RegexReplaceValue {

        Regex RegEx;
        string FieldName;
        string Replacement;

        public RegexReplaceValue(string regex, string replacement, string fieldNameToMatch) :
            this(new Regex(regex, RegexOptions.Compiled | RegexOptions.Singleline), replacement, fieldNameToMatch) {
        }
		
        public RegexReplaceValue(Regex regex, string replacement, string fieldNameToMatch) {
            RegEx = regex;
            FieldName = fieldNameToMatch;
            Replacement = replacement;
        }

        public Func<object, string, object> ReplaceHandler(Func<object, string, object> getValue) {
            return (o, f) => {
                var v = getValue(o, FieldName ?? f);
                // A null value becomes an empty string through Convert.ToString, so Replace still
                // runs on it and can return non-empty text.
                return RegEx.Replace(Convert.ToString(v), Replacement);
            };
        }

    }

}
