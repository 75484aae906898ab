/*
 * Turns a field accessor into a per-row evaluator of one lambda expression: the returned delegate
 * stores the current row in a shared context before each evaluation.
 */
using NReco.Linq;
using System;

namespace NReco.PivotData.Input.Value
{
	public class LambdaExpressionValue
	{
		string Expression;
		LambdaParser Parser;

		public LambdaExpressionValue(string expr)
		{
			Expression = expr;
			Parser = new NReco.Linq.LambdaParser();
			Parser.UseCache = true;
		}

		internal class DataContext {
			public object DataObject;

			public Func<object, string, object> GetValue;

			public object this[string fieldName] {
			get {
				return GetValue(DataObject, fieldName);
			}
		}
		}

		public Func<object,string,object> LambdaHandler(Func<object, string, object> getValue)
		{
			var dataContext = new DataContext() { GetValue = getValue };
			return (o, f) => {
				dataContext.DataObject = o;
				return Parser.Eval(Expression, varName => {
					// Row, row, Data and data return the context itself, whose indexer reads
					// fields through getValue; any other variable name is read as a field of the
					// current row.
					return (varName=="Row" || varName=="row" || varName=="Data" || varName=="data") ?
					dataContext : dataContext[varName];
				});
			};
		}

	}
}
