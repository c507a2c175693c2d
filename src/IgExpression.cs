/*
 * Normalises the text at construction, parses it into a tree of nodes on the first Evaluate and
 * caches that tree in root. Parsing is recursive descent with three levels of precedence: sums,
 * then products, then unary signs and primaries, with brackets restarting at sums. Evaluate walks
 * the tree and asks the caller's delegate for the value of each variable it reaches. Equality,
 * hashing and the base test all go by the normalised text alone.
 */
using System;
using System.Globalization;

/// <summary>
/// An arithmetic formula from the game data (skill values such as "3", "-2", "infinite" or
/// "target_damage * 2 + owner_ap"): numbers, variable names, + - * /, unary signs and brackets.
/// Variables are resolved by the caller at each Evaluate. Two expressions are equal when their
/// text is (spaces aside). The "base" expression is the constant 0 (or empty text): it changes
/// nothing.
/// </summary>
public class IgExpression
{
	public delegate float VariablesDelegate(string variableName);

	public static readonly IgExpression zero = new IgExpression("0");

	[Serialize]
	readonly string text;
	Node root;

	public IgExpression(string text)
	{
		// Null becomes empty text, and only spaces and tabs are removed, so "a * 2" and "a*2"
		// compare equal.
		this.text = (text ?? string.Empty).Replace(" ", string.Empty).Replace("\t", string.Empty);
	}

	public override string ToString()
	{
		return text;
	}

	public bool IsBaseExpression()
	{
		// Only the exact text "0" counts as zero here; "0.0" or "(0)" does not.
		return text.Length == 0 || this == zero;
	}

	/// <summary>
	/// The sum of this expression and other; adding a base expression gives the other one.
	/// </summary>
	public IgExpression Add(IgExpression other)
	{
		if (other == null || other.IsBaseExpression())
			return this;
		if (IsBaseExpression())
			return other;
		// The sum is a new expression whose text is parsed on its own first Evaluate, e.g. "a" and
		// "b*2" give "(a)+(b*2)".
		return new IgExpression("(" + text + ")+(" + other.text + ")");
	}

	public float Evaluate(VariablesDelegate variables)
	{
		if (text.Length == 0)
			return 0f;
		// A malformed text throws FormatException on every call, because root stays null after a
		// failed parse.
		if (root == null)
			root = new Parser(text).Parse();
		return root.Evaluate(variables);
	}

	public override bool Equals(object obj)
	{
		IgExpression other = obj as IgExpression;
		// The casts to object keep the null tests off the overloaded operator, which would
		// otherwise call itself.
		return (object)other != null && other.text == text;
	}

	public override int GetHashCode()
	{
		return text.GetHashCode();
	}

	public static bool operator ==(IgExpression a, IgExpression b)
	{
		if ((object)a == null || (object)b == null)
			return (object)a == (object)b;
		return a.text == b.text;
	}

	public static bool operator !=(IgExpression a, IgExpression b)
	{
		return !(a == b);
	}

	#region parsing

	abstract class Node
	{
		public abstract float Evaluate(VariablesDelegate variables);
	}

	class Number : Node
	{
		public float value;
		public override float Evaluate(VariablesDelegate variables) { return value; }
	}

	class Variable : Node
	{
		public string name;
		/// <summary>
		/// With no delegate, every variable evaluates to 0.
		/// </summary>
		public override float Evaluate(VariablesDelegate variables) { return variables != null ? variables(name) : 0f; }
	}

	class Negate : Node
	{
		public Node operand;
		public override float Evaluate(VariablesDelegate variables) { return -operand.Evaluate(variables); }
	}

	class Binary : Node
	{
		public char op;
		public Node left, right;
		public override float Evaluate(VariablesDelegate variables)
		{
			float a = left.Evaluate(variables);
			float b = right.Evaluate(variables);
			switch (op)
			{
			case '+': return a + b;
			case '-': return a - b;
			case '*': return a * b;
			// Any operator other than + - * is division; a zero divisor gives infinity or NaN, not
			// an exception.
			default: return a / b;
			}
		}
	}

	class Parser
	{
		readonly string s;
		int pos;

		public Parser(string s)
		{
			this.s = s;
		}

		public Node Parse()
		{
			Node node = ParseSum();
			// Text left over after a complete sum is an error, e.g. "2)" stops at ')'.
			if (pos != s.Length)
				throw new FormatException("Unexpected '" + s[pos] + "' in expression \"" + s + "\"");
			return node;
		}

		Node ParseSum()
		{
			Node node = ParseProduct();
			// The loop makes operators left-associative: "8-3-2" builds (8-3)-2 = 3.
			while (pos < s.Length && (s[pos] == '+' || s[pos] == '-'))
			{
				char op = s[pos++];
				node = new Binary { op = op, left = node, right = ParseProduct() };
			}
			return node;
		}

		Node ParseProduct()
		{
			Node node = ParseUnary();
			while (pos < s.Length && (s[pos] == '*' || s[pos] == '/'))
			{
				char op = s[pos++];
				node = new Binary { op = op, left = node, right = ParseUnary() };
			}
			return node;
		}

		Node ParseUnary()
		{
			if (pos < s.Length && s[pos] == '-')
			{
				pos++;
				// Unary signs bind tighter than * and /, so "-a*b" is (-a)*b, and "--2" evaluates
				// to 2.
				return new Negate { operand = ParseUnary() };
			}
			if (pos < s.Length && s[pos] == '+')
			{
				pos++;
				return ParseUnary();
			}
			return ParsePrimary();
		}

		Node ParsePrimary()
		{
			if (pos >= s.Length)
				throw new FormatException("Unexpected end of expression \"" + s + "\"");
			char c = s[pos];
			if (c == '(')
			{
				pos++;
				Node node = ParseSum();
				if (pos >= s.Length || s[pos] != ')')
					throw new FormatException("Missing ')' in expression \"" + s + "\"");
				pos++;
				return node;
			}
			int start = pos;
			if (char.IsDigit(c) || c == '.')
			{
				// Digits and dots are taken as one run, so ".5" parses, while "1.2.3" makes
				// float.Parse throw.
				while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.'))
					pos++;
				return new Number { value = float.Parse(s.Substring(start, pos - start), CultureInfo.InvariantCulture) };
			}
			if (char.IsLetter(c) || c == '_')
			{
				// A name starts with a letter or underscore and may go on with digits, as in
				// "target_damage".
				while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '_'))
					pos++;
				return new Variable { name = s.Substring(start, pos - start) };
			}
			throw new FormatException("Unexpected '" + c + "' in expression \"" + s + "\"");
		}
	}

	#endregion
}
