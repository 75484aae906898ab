// Stand-in for outside code: a small replacement of NReco.Linq.LambdaParser, written from this
// project's callers alone. It evaluates text expressions, reading variables through a callback
// and members, methods and indexers of the values by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Node = System.Func<System.Func<string, object>, object>;

namespace NReco.Linq
{
	/// <summary>
	/// Evaluates expressions with literals, variables, member access, calls, indexers and operators.
	/// </summary>
	public class LambdaParser
	{
		/// <summary>
		/// No constructor sets UseCache, so it starts false here and every Eval parses the text
		/// again unless a caller turns caching on. The library's LambdaParser sets UseCache to true
		/// in its constructor.
		/// </summary>
		readonly Dictionary<string, Node> cache = new Dictionary<string, Node>();

		/// <summary>
		/// When true, each expression text is parsed once and kept for the next evaluation.
		/// </summary>
		public bool UseCache { get; set; }

		/// <summary>
		/// Evaluates the expression; getVarValue gives the value of each variable name it uses.
		/// </summary>
		public object Eval(string expr, Func<string, object> getVarValue)
		{
			Node node;
			lock (cache) {
				if (!UseCache || !cache.TryGetValue(expr, out node)) {
					node = new Parser(expr).Parse();
					if (UseCache)
						cache[expr] = node;
				}
			}
			return node(getVarValue);
		}

		enum TokenKind { Number, Text, Name, Symbol, End }

		struct Token
		{
			public TokenKind Kind;
			public string Text;
			public int Pos;
		}

		sealed class Parser
		{
			static readonly string[] TwoCharSymbols = { "<=", ">=", "==", "!=", "&&", "||" };
			const string OneCharSymbols = "+-*/%<>!?:.,()[]{}";

			// Binary operators from the lowest precedence to the highest.
			static readonly string[][] BinaryLevels = {
				new[] { "||" }, new[] { "&&" }, new[] { "==", "!=" },
				new[] { "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/", "%" } };

			readonly string expr;
			readonly List<Token> tokens = new List<Token>();
			int pos;

			internal Parser(string expr)
			{
				this.expr = expr;
				Tokenize();
			}

			void Add(TokenKind kind, string text, int start)
			{
				tokens.Add(new Token { Kind = kind, Text = text, Pos = start });
			}

			void Tokenize()
			{
				int i = 0;
				while (i < expr.Length) {
					var c = expr[i];
					int start = i;
					if (Char.IsWhiteSpace(c)) {
						i++;
					} else if (Char.IsDigit(c)) {
						while (i < expr.Length && (Char.IsDigit(expr[i]) || expr[i] == '.'))
							i++;
						Add(TokenKind.Number, expr.Substring(start, i - start), start);
					} else if (Char.IsLetter(c) || c == '_') {
						while (i < expr.Length && (Char.IsLetterOrDigit(expr[i]) || expr[i] == '_'))
							i++;
						Add(TokenKind.Name, expr.Substring(start, i - start), start);
					} else if (c == '"') {
						var sb = new StringBuilder();
						for (i++; i < expr.Length && expr[i] != '"'; i++) {
							if (expr[i] == '\\' && i + 1 < expr.Length)
								i++;
							sb.Append(expr[i]);
						}
						if (i >= expr.Length)
							throw new FormatException(String.Format("Unterminated string at position {0}: {1}", start, expr));
						i++;
						Add(TokenKind.Text, sb.ToString(), start);
					} else if (i + 1 < expr.Length && TwoCharSymbols.Contains(expr.Substring(i, 2))) {
						i += 2;
						Add(TokenKind.Symbol, expr.Substring(start, 2), start);
					} else if (OneCharSymbols.IndexOf(c) >= 0) {
						i++;
						Add(TokenKind.Symbol, c.ToString(), start);
					} else {
						throw new FormatException(String.Format("Unexpected character '{0}' at position {1}: {2}", c, i, expr));
					}
				}
				Add(TokenKind.End, "end of expression", expr.Length);
			}

			Token Peek { get { return tokens[pos]; } }

			Exception Error(string msg)
			{
				return new FormatException(String.Format("{0} at position {1}: {2}", msg, Peek.Pos, expr));
			}

			bool Accept(string symbol)
			{
				if (Peek.Kind != TokenKind.Symbol || Peek.Text != symbol)
					return false;
				pos++;
				return true;
			}

			void Expect(string symbol)
			{
				if (!Accept(symbol))
					throw Error(String.Format("'{0}' expected instead of '{1}'", symbol, Peek.Text));
			}

			internal Node Parse()
			{
				var node = ParseConditional();
				if (Peek.Kind != TokenKind.End)
					throw Error(String.Format("Unexpected '{0}'", Peek.Text));
				return node;
			}

			Node ParseConditional()
			{
				var cond = ParseBinary(0);
				if (!Accept("?"))
					return cond;
				var ifTrue = ParseConditional();
				Expect(":");
				var ifFalse = ParseConditional();
				return vars => ToBool(cond(vars), "?:") ? ifTrue(vars) : ifFalse(vars);
			}

			Node ParseBinary(int level)
			{
				if (level == BinaryLevels.Length)
					return ParseUnary();
				var left = ParseBinary(level + 1);
				while (Peek.Kind == TokenKind.Symbol && BinaryLevels[level].Contains(Peek.Text)) {
					var op = tokens[pos++].Text;
					var l = left;
					var r = ParseBinary(level + 1);
					if (op == "&&" || op == "||") {
						// short-circuit: the right side is evaluated only when it decides the result
						left = vars => {
							var a = ToBool(l(vars), op);
							return (op == "&&") != a ? a : ToBool(r(vars), op);
						};
					} else {
						left = vars => Binary(op, l(vars), r(vars));
					}
				}
				return left;
			}

			Node ParseUnary()
			{
				if (Accept("!")) {
					var operand = ParseUnary();
					return vars => !ToBool(operand(vars), "!");
				}
				if (Accept("-")) {
					var operand = ParseUnary();
					return vars => Binary("-", 0, operand(vars));
				}
				return ParsePostfix(ParsePrimary());
			}

			Node ParsePrimary()
			{
				var t = Peek;
				pos++;
				switch (t.Kind) {
					case TokenKind.Number:
						object num;
						int intVal;
						decimal decVal;
						if (Int32.TryParse(t.Text, NumberStyles.None, CultureInfo.InvariantCulture, out intVal))
							num = intVal;
						else if (Decimal.TryParse(t.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decVal))
							num = decVal;
						else
							break;
						return vars => num;
					case TokenKind.Text:
						return vars => t.Text;
					case TokenKind.Name:
						switch (t.Text) {
							case "true":
								return vars => true;
							case "false":
								return vars => false;
							case "null":
								return vars => null;
							case "new":
								// array literal: new[] { a, b }
								Expect("[");
								Expect("]");
								Expect("{");
								var items = ParseList("}");
								return vars => EvalAll(items, vars);
						}
						return vars => vars(t.Text);
					case TokenKind.Symbol:
						if (t.Text != "(")
							break;
						var inner = ParseConditional();
						Expect(")");
						return inner;
				}
				pos--;
				throw Error(String.Format("Unexpected '{0}'", t.Text));
			}

			List<Node> ParseList(string close)
			{
				var items = new List<Node>();
				if (Accept(close))
					return items;
				do {
					items.Add(ParseConditional());
				} while (Accept(","));
				Expect(close);
				return items;
			}

			Node ParsePostfix(Node target)
			{
				while (true) {
					var obj = target;
					if (Accept(".")) {
						if (Peek.Kind != TokenKind.Name)
							throw Error("Member name expected");
						var name = tokens[pos++].Text;
						if (Accept("(")) {
							var args = ParseList(")");
							target = vars => InvokeMethod(obj(vars), name, EvalAll(args, vars));
						} else {
							target = vars => GetMember(obj(vars), name);
						}
					} else if (Accept("[")) {
						var index = ParseConditional();
						Expect("]");
						target = vars => GetIndexed(obj(vars), index(vars));
					} else {
						return target;
					}
				}
			}
		}

		static object[] EvalAll(List<Node> nodes, Func<string, object> vars)
		{
			return nodes.Select(n => n(vars)).ToArray();
		}

		static string TypeName(object value)
		{
			return value == null ? "null" : value.GetType().Name;
		}

		static bool ToBool(object value, string op)
		{
			if (value is bool)
				return (bool)value;
			throw new InvalidOperationException(String.Format("Operator '{0}' expects a bool, not {1}", op, TypeName(value)));
		}

		static bool IsNumber(object value)
		{
			if (value == null)
				return false;
			var code = Type.GetTypeCode(value.GetType());
			return code >= TypeCode.SByte && code <= TypeCode.Decimal;
		}

		static bool AreEqual(object a, object b)
		{
			if (IsNumber(a) && IsNumber(b))
				return Convert.ToDecimal(a) == Convert.ToDecimal(b);
			return Object.Equals(a, b);
		}

		static object Binary(string op, object a, object b)
		{
			if (op == "==")
				return AreEqual(a, b);
			if (op == "!=")
				return !AreEqual(a, b);
			if (op == "+" && (a is string || b is string))
				return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);

			int? cmp = null;
			if (IsNumber(a) && IsNumber(b)) {
				var x = Convert.ToDecimal(a);
				var y = Convert.ToDecimal(b);
				switch (op) {
					case "+": return x + y;
					case "-": return x - y;
					case "*": return x * y;
					case "/": return x / y;
					case "%": return x % y;
				}
				cmp = x.CompareTo(y);
			} else if (a is string && b is string) {
				cmp = String.CompareOrdinal((string)a, (string)b);
			} else if (a is IComparable && b != null && a.GetType() == b.GetType()) {
				cmp = ((IComparable)a).CompareTo(b);
			}
			if (cmp.HasValue) {
				switch (op) {
					case "<": return cmp < 0;
					case "<=": return cmp <= 0;
					case ">": return cmp > 0;
					case ">=": return cmp >= 0;
				}
			}
			throw new InvalidOperationException(String.Format("Operator '{0}' cannot be applied to {1} and {2}", op, TypeName(a), TypeName(b)));
		}

		static bool TryConvert(object value, Type type, out object result)
		{
			result = value;
			if (value == null)
				return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
			if (type.IsInstanceOfType(value))
				return true;
			var items = value as IList;
			if (type.IsArray && items != null) {
				var elemType = type.GetElementType();
				var arr = Array.CreateInstance(elemType, items.Count);
				for (int i = 0; i < items.Count; i++) {
					object item;
					if (!TryConvert(items[i], elemType, out item))
						return false;
					arr.SetValue(item, i);
				}
				result = arr;
				return true;
			}
			try {
				result = Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
				return true;
			} catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException) {
				return false;
			}
		}

		/// <summary>
		/// Picks the first candidate whose parameters take the arguments; those that take them as they are come first.
		/// </summary>
		static T Bind<T>(IEnumerable<T> candidates, Func<T, ParameterInfo[]> getParams, object[] args, out object[] converted) where T : class
		{
			var fitting = candidates.Where(c => getParams(c).Length == args.Length)
				.OrderBy(c => getParams(c).Where((p, i) => !p.ParameterType.IsInstanceOfType(args[i])).Count());
			foreach (var c in fitting) {
				var prms = getParams(c);
				converted = new object[args.Length];
				int i = 0;
				while (i < args.Length && TryConvert(args[i], prms[i].ParameterType, out converted[i]))
					i++;
				if (i == args.Length)
					return c;
			}
			converted = null;
			return null;
		}

		static object Invoke(Func<object> call)
		{
			try {
				return call();
			} catch (TargetInvocationException ex) {
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
		}

		static Type TypeOf(object obj, string what)
		{
			if (obj == null)
				throw new NullReferenceException(String.Format("Cannot read {0} of null", what));
			return obj.GetType();
		}

		static object GetMember(object obj, string name)
		{
			var type = TypeOf(obj, name);
			var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (prop != null && prop.GetIndexParameters().Length == 0)
				return Invoke(() => prop.GetValue(obj, null));
			var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
			if (field != null)
				return field.GetValue(obj);
			throw new MissingMemberException(String.Format("{0} has no property or field '{1}'", type.Name, name));
		}

		static object InvokeMethod(object obj, string name, object[] args)
		{
			var type = TypeOf(obj, name);
			object[] converted;
			var method = Bind(type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == name),
				m => m.GetParameters(), args, out converted);
			if (method == null)
				throw new MissingMethodException(String.Format("{0} has no method '{1}' that takes ({2})",
					type.Name, name, String.Join(", ", args.Select(TypeName))));
			return Invoke(() => method.Invoke(obj, converted));
		}

		static object GetIndexed(object obj, object index)
		{
			var type = TypeOf(obj, "index");
			var list = obj as IList;
			if (list != null)
				return list[Convert.ToInt32(index, CultureInfo.InvariantCulture)];
			object[] converted;
			var indexer = Bind(type.GetProperties(BindingFlags.Public | BindingFlags.Instance),
				p => p.GetIndexParameters(), new[] { index }, out converted);
			if (indexer == null)
				throw new MissingMemberException(String.Format("{0} has no indexer that takes {1}", type.Name, TypeName(index)));
			return Invoke(() => indexer.GetValue(obj, converted));
		}
	}
}
