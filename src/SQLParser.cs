/*
 * Splits a SQL statement into column, table, where and grouping lists. Tokens first cuts the text
 * into words, commas, comparison runs and whole bracketed groups. Parse then walks the tokens as a
 * state machine that moves from the select list to FROM, WHERE, GROUP BY or ORDER BY, whose tokens
 * are not collected. It cuts entries at commas or, in the where part, at AND and OR. The lists are
 * public fields that QueryParser and ParseWhere read after the constructor has run.
 */
using System;
using System.Collections;

class SQLParser
{
	private Tokens t;
	public enum StatementTypes { NONE, SELECT, UPDATE, INSERT, DELETE};
	private enum StatementMode { SELECT, FROM, WHERE, GROUPBY, ORDERBY };

	public StatementTypes statementType = StatementTypes.NONE;
	
	public ArrayList columnList = null;
	public ArrayList tableList = null;
	/// <summary>
	/// Conditions alternate with the markers AND and OR, e.g. "a &lt; b", "AND", "x in (...)".
	/// </summary>
	public ArrayList whereClause = null;
	public ArrayList groupingList = null;

	public SQLParser(string sql_statement)
	{
		t = new Tokens(sql_statement);
		columnList = new ArrayList();
		tableList = new ArrayList();
		whereClause = new ArrayList();
		groupingList = new ArrayList();
		Parse(t);
	}

	private void Parse(Tokens t)
	{
		StatementMode st = StatementMode.SELECT;
		string temp = "";
		string tabs = "";
		string wher = "";
		string groupBy = "";
		// bc counts bare bracket tokens, so keywords and commas between them stay as text instead
		// of ending an entry.
		int bc = 0;

		foreach (string s in t)
		{
			string input = s.TrimEnd(' ');
			Console.WriteLine("token: " + input);
			// The mode blocks run one after another for the same token, so a token that switches
			// mode is seen again by the next block; that is why from, where, group and by have
			// empty cases there.
			if ((input != "") && (st == StatementMode.SELECT))
			{
				switch (input.ToLower())
				{
					case "select":
						if (bc == 0)
							statementType = StatementTypes.SELECT;
						else
							temp += input + " ";
						break;
					case "from":
						if (bc == 0)
						{
							columnList.Add(temp.TrimEnd(' '));
							st = StatementMode.FROM;
						}
						else
							temp += input + " ";
						break;
					case ",":
						if (bc == 0)
						{
							columnList.Add(temp.TrimEnd(' '));
							temp = "";
						}
						else
							temp += input + " ";
						break;
					case "(":
						bc++;
						temp += input + " ";
						break;
					case ")":
						bc--;
						temp += input + " ";
						break;
					default:
						temp += input + " ";
						break;
				}
			}
			if ((input != "") && (st ==  StatementMode.FROM))
			{
				switch (input.ToLower())
				{
					case "from":
						break;
					case "where":
						if (bc == 0)
						{
							tableList.Add(tabs.TrimEnd(' '));
							st = StatementMode.WHERE;
						}
						else
							tabs += input + " ";
						break;
					case "group":
					case "order":
						if (bc == 0)
						{
							tableList.Add(tabs.TrimEnd(' '));
							// ORDER BY has no block of its own, so every token after it is
							// dropped.
							st = (input.ToLower() == "group") ? StatementMode.GROUPBY : StatementMode.ORDERBY;
						}
						else
							tabs += input + " ";
						break;
					case ",":
						if (bc == 0)
						{
							tableList.Add(tabs.TrimEnd(' '));
							tabs = "";
						}
						else
							tabs += input + " ";
						break;
					case "(":
						bc++;
						tabs += input + " ";
						break;
					case ")":
						bc--;
						tabs += input + " ";
						break;
					default:
						tabs += input + " ";
						break;
				}
			}
			if ((input != "") && (st == StatementMode.WHERE))
			{
				switch (input.ToLower())
				{
					case "where":
						break;

					case "and":
						if (bc == 0)
						{
							whereClause.Add(wher.TrimEnd(' '));
							// Joiners are stored upper-case whatever their input case, matching
							// what ParseWhere compares against.
							whereClause.Add("AND");
							wher = "";
						}
						else
							wher += input + " ";
						break;

					case "or":
						if (bc == 0)
						{
							whereClause.Add(wher.TrimEnd(' '));
							whereClause.Add("OR");
							wher = "";
						}
						else
							wher += input + " ";
						break;
						
					case "group":
						if (bc == 0)
						{
							whereClause.Add(wher.TrimEnd(' '));
							st = StatementMode.GROUPBY;
						}
						else
							wher += input + " ";
						break;

					case "order":
						if (bc == 0)
						{
							whereClause.Add(wher.TrimEnd(' '));
							st = StatementMode.ORDERBY;
						}
						else
							wher += input + " ";
						break;
						
					case "(":
						bc++;
						wher += input + " ";
						break;

					case ")":
						bc--;
						wher += input + " ";
						break;
						
					default:
						wher += input + " ";
						break;
				}
			}
			if ((input != "") && (st == StatementMode.GROUPBY))
			{
				switch (input.ToLower())
				{
					case "group":
					case "by":
						break;

					case "order":
						groupingList.Add(groupBy.TrimEnd(' '));
						st = StatementMode.ORDERBY;
						break;

					case ",":
						groupingList.Add(groupBy.TrimEnd(' '));
						groupBy = "";
						break;
						
					default:
						groupBy += input + " ";
						break;
				}
			}
		}

		// Closes the one clause still open when tokens ran out with its final entry.
		if (st == StatementMode.SELECT)
		{
			columnList.Add(temp.TrimEnd(' '));
		}

		if (st ==  StatementMode.FROM)
		{
			tableList.Add(tabs.TrimEnd(' '));
		}

		if (st == StatementMode.WHERE)
		{
			whereClause.Add(wher.TrimEnd(' '));
		}

		if (st == StatementMode.GROUPBY)
		{
			groupingList.Add(groupBy.TrimEnd(' '));
		}
	}

	/// <summary>
	/// Spaces split words, and a comma also becomes its own token. A run of = &lt; &gt; ! is one
	/// token. Text from a bracket to its matching bracket stays one token, spaces and commas
	/// included. For example, x&lt;=(select a, b from t) gives x, &lt;=, (select a, b from t), and
	/// count(x) stays whole.
	/// </summary>
	public class Tokens : IEnumerable
	{
		private ArrayList elements;

		public Tokens(string source)
		{
			elements = new ArrayList();
			string token = "";

			int bracket = 0;
			int operat  = 0;
			for (int i = 0; i < source.Length; i++)
			{
				if ((source[i] == ' ') || (source[i] == ','))
				{
					if (bracket == 0)
					{
						elements.Add(token);
						operat = 0;
						if (source[i] == ',')
						{
							token = "" + source[i];
							elements.Add(token);
						}
						token = "";
					}
					else
					{
						token += source[i];
					}
				}
				else
				if ((source[i] == '=') || (source[i] == '<') || (source[i] == '>') || (source[i] == '!'))
				{
					// A run of comparison characters such as "<=" or "!=" becomes one token;
					// operat marks that such a run is open until the next ordinary character or split.
					if ((bracket == 0) && (operat == 0))
					{
						elements.Add(token);
						operat = 1;
						token = "" + source[i];
					}
					else
					{
						token += source[i];
					}
				}
				else
				if (source[i] == ')')
				{
					token += ")";
					bracket--;
					// Only the bracket that brings the depth back to 0 ends the token, so nested
					// groups stay inside the outer one.
					if (bracket == 0)
					{
						elements.Add(token);
						token = "";
					}
				}
				else
				if (source[i] == '(')
				{
					// An operator run right before a bracket is closed first, so = and ( stay
					// separate tokens.
					if (operat == 1)
					{
						elements.Add(token);
						token = "";
						operat = 0;
					}
					token += "(";
					bracket++;
				}
				else
				{
					if (operat == 1)
					{
						elements.Add(token);
						token = "";
						operat = 0;
					}
					token = token + source[i];
				}
			}
			// The last word has no separator after it, so it is added here.
			elements.Add(token);
			for (int i = 0; i < elements.Count; i++)
				if (((string)elements[i]) == "")
				{
					elements.RemoveAt(i);
					i = 0;
				}
		}
		/// <summary>
		/// The typed GetEnumerator makes foreach over Tokens yield strings directly; the interface
		/// version returns the same enumerator type.
		/// </summary>
		public TokenEnumerator GetEnumerator()
		{
			return new TokenEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new TokenEnumerator(this);
		}

		public class TokenEnumerator : IEnumerator
		{
			/// <summary>
			/// Starts before the first element, so MoveNext must be called before Current is read.
			/// </summary>
			private int position = -1;
			private Tokens t;

			public TokenEnumerator(Tokens t)
			{
				this.t = t;
			}

			public bool MoveNext()
			{
				// Advances only while a next element exists; at the end it stays on the last
				// element and returns false.
				if (position < t.elements.Count - 1)
				{
					position++;
					return true;
				}
				else
					return false;
			}

			public void Reset()
			{
				position = -1;
			}
	
			public string Current
			{
				get
				{
					return (string)t.elements[position];
				}
			}
			object IEnumerator.Current
			{
				get
				{
					return t.elements[position];
				}
			}
		}

	}
}
