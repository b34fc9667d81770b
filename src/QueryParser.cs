/*
 * Converts SQL text to an XML description and back. The string side runs SQLParser, and SQLToXML
 * then builds a query element with type, column, table, where and group by children. For the where
 * part it hands the list to ParseWhere and rebuilds that tree as nested operator and
 * operator_group elements. The XML side walks those elements to rebuild a SQL string. The fields
 * sql and xmldoc are shared: a parse stores both, a transform stores the SQL, and each property
 * setter reruns the matching conversion.
 */
using System;
using System.Collections;
using System.Xml;

public class QueryParser
{
	/// <summary>
	/// Setting a document regenerates the SQL at once, so Query follows it.
	/// </summary>
	public XmlDocument XmlDoc
	{
		get
		{
			return xmldoc;
		}
		set
		{
			xmldoc = value;
			TransformDocument();
		}
	}

	/// <summary>
	/// A null value keeps the current text; the trimmed text is reparsed at once, replacing XmlDoc.
	/// </summary>
	public string Query
	{
		get
		{
			return sql;
		}
		set
		{
			sql = (value ?? sql).Trim();
			ParseQuery();
		}
	}


	private string sql;
	private XmlDocument xmldoc;

	public QueryParser()
	{
	}

	public QueryParser(XmlDocument ParsedQuery)
	{
		TransformDocument(ParsedQuery);
	}

	/// <summary>
	/// Any exception from parsing is printed and swallowed, which leaves XmlDoc null while Query
	/// still holds the text.
	/// </summary>
	public QueryParser(string Query)
	{
		try
		{
			xmldoc = ParseQuery(Query);
		}
		catch (Exception e)
		{
			Console.WriteLine(e.ToString());
		}
	}
	
	public XmlDocument ParseQuery(string Query)
	{
		sql = Query;
		return ParseQuery();
	}

	public string TransformDocument(XmlDocument Document)
	{
		xmldoc = Document;
		return TransformDocument();
	}


	public XmlDocument ParseQuery()
	{
		SQLParser s = new SQLParser(sql);
		xmldoc = SQLToXML(s);

		return xmldoc;
	}

	/// <summary>
	/// Each call builds a new document, with an internal DTD subset, in the fixed order type,
	/// columns, tables, where, group by. query_to_sql appends parts in child order, so this order
	/// puts WHERE before GROUP BY.
	/// </summary>
	private XmlDocument SQLToXML(SQLParser p)
	{
		XmlDocument doc = new XmlDocument();

		XmlDocumentType dt = doc.CreateDocumentType("query", null, null,
			"<!ELEMENT query (type,table+,column*,operator*,operator_group*,qualifier*,query*)>"
			+@"<!ELEMENT table (name,alias)>"
			+@"<!ELEMENT column (name,table*,alias)>"
			+"<!ELEMENT operator_group (operator+,operator_group+)>\t<!ATTLIST operator_group joiner CDATA #REQUIRED>"
			+@"<!ELEMENT operator (operator_group*,name*,param*)>"
			+@"<!ELEMENT qualifier (name,value)>"
			+@"<!ELEMENT name (#PCDATA)>"
			+@"<!ELEMENT alias (#PCDATA)>"
			+@"<!ELEMENT value (#PCDATA)>"
			+"<!ELEMENT param (#PCDATA|count|query)*>\t<!ATTLIST param1 type CDATA #REQUIRED>"
			+@"<!ELEMENT type (#PCDATA)>"
									);

		doc.AppendChild(dt);
		XmlNode queryNode = doc.AppendChild(doc.CreateElement("query"));

		XmlElement tElem = doc.CreateElement("type");
		// SQLParser only ever sets SELECT, so any other statement is written as none.
		switch (p.statementType)
		{
			case SQLParser.StatementTypes.SELECT:	tElem.InnerText = "select";	break;
			default:				tElem.InnerText = "none";	break;
		}
		queryNode.AppendChild(tElem);

		addColumns(doc, p, queryNode);
		addTables(doc, p, queryNode);
		addWhere(doc, p, queryNode);
		addGroupBy(doc, p, queryNode);

		doc.Save(Console.Out);

		return doc;
	}

	/// <summary>
	/// Splits each column string on spaces and dots: "bla" gives name bla, "t.bla" gives table t
	/// and name bla, "bla b" gives name bla and alias b, and "t.bla b" gives all three. Any other
	/// count leaves the column element empty after a console message.
	/// </summary>
	private void addColumns(XmlDocument doc, SQLParser p, XmlNode queryNode)
	{
		XmlElement el;
		XmlNode colNode;

		foreach (string s in p.columnList)
		{
			colNode = queryNode.AppendChild(doc.CreateElement("column"));

			// Bracketed text such as count(x) is kept whole as the name, since the split would cut
			// it apart.
			if (s.IndexOf('(') != -1)
			{
				el = doc.CreateElement("name");
				el.InnerText = s;
				colNode.AppendChild(el);
				continue;
			}

			string[] cols = s.TrimEnd(' ').Split(new Char[] {' ', '.'});
			switch (cols.GetLength(0))
			{
				case 1:
					el = doc.CreateElement("name");
					el.InnerText = s;
					colNode.AppendChild(el);
					break;
				case 2:
					if (s.IndexOf('.') != -1)
					{
						el = doc.CreateElement("table");
						el.InnerText = cols[0];
						colNode.AppendChild(el);
						el = doc.CreateElement("name");
						el.InnerText = cols[1];
						colNode.AppendChild(el);
					}
					else
					{
						el = doc.CreateElement("name");
						el.InnerText = cols[0];
						colNode.AppendChild(el);
						el = doc.CreateElement("alias");
						el.InnerText = cols[1];
						colNode.AppendChild(el);
					}
					break;
				case 3:
					el = doc.CreateElement("table");
					el.InnerText = cols[0];
					colNode.AppendChild(el);
					el = doc.CreateElement("name");
					el.InnerText = cols[1];
					colNode.AppendChild(el);
					el = doc.CreateElement("alias");
					el.InnerText = cols[2];
					colNode.AppendChild(el);
					break;
				default:
					Console.WriteLine("This should not happen!!!!!!!!!!!");
					break;
			}
		}
	}

	/// <summary>
	/// A table string with a space is read as name then alias, e.g. "test t" gives name test and
	/// alias t; further words are ignored.
	/// </summary>
	private void addTables(XmlDocument doc, SQLParser p, XmlNode queryNode)
	{
		XmlElement el;
		XmlNode tabNode;

		foreach (string s in p.tableList)
		{
			tabNode = queryNode.AppendChild(doc.CreateElement("table"));

			if (s.IndexOf(' ') == -1)
			{
				el = doc.CreateElement("name");
				el.InnerText = s;
				tabNode.AppendChild(el);
			}
			else
			{
				string[] tables = s.Split(' ');
				el = doc.CreateElement("name");
				el.InnerText = tables[0];
				tabNode.AppendChild(el);
				el = doc.CreateElement("alias");
				el.InnerText = tables[1];
				tabNode.AppendChild(el);
			}
		}
	}

	/// <summary>
	/// Walks the ParseWhere preorder list once and picks one of four shapes from a node's children:
	/// a leaf comparison, a joiner over two leaves, a joiner over one leaf and one joiner, or a
	/// joiner over two joiners.
	/// </summary>
	private void addWhere(XmlDocument doc, SQLParser p, XmlNode queryNode)
	{
		XmlElement el;

		ParseWhere pw = new ParseWhere(p.whereClause);

		Console.WriteLine("Array Nodes:");
		if (pw.whereClauseNodes != null)
		{
			// xmlNodes works as a stack of open XML elements; new operators attach to its top and
			// xmlNodes[0] ends up as the root appended to the query.
			ArrayList xmlNodes = new ArrayList();
			XmlElement ap = null;
			// prev_rem records, per tree level, how many open entries were pushed when that level was
			// last visited; depth is capped at 100 levels.
			int[] prev_rem = new Int32[100];
			int prev_lev = 0; 
			// Nodes arrive in preorder from ParseWhere, so a drop in levelNumber means a subtree
			// has just been finished and its open entries must be popped from xmlNodes.
			foreach (Node nd in pw.whereClauseNodes)
			{
				int range = 0;
				// range sums the pushes of every deeper level being left, e.g. moving from level 2
				// back to level 0 with prev_rem[0]=1 and prev_rem[1]=2 gives range 3.
				for (int i = nd.levelNumber; i < prev_lev; i++) range += prev_rem[i];
				Console.WriteLine("");
				Console.WriteLine("  --> condition   : " + nd.condition);
				Console.WriteLine("  --> name1       : " + nd.name1);
				Console.WriteLine("  --> name2       : " + nd.name2);
				Console.WriteLine("  --> oper        : " + nd.oper);
				Console.WriteLine("  --> levelNumber : " + nd.levelNumber);
				Console.WriteLine("  --> prev_lev    : " + prev_lev);
				Console.WriteLine("  --> prev_rem    : " + prev_rem[nd.levelNumber]);
				Console.WriteLine("  --> xmlNodes    : " + xmlNodes.Count);
				Console.WriteLine("  --> range       : " + range);
				Console.WriteLine("  --> subselect   : " + nd.subselect);

				// A leaf becomes an operator whose name is the comparison and whose params are
				// numbered 1 and 2, e.g. a < b gives name <, param 1 a and param 2 b.
				if (nd.right == null && nd.left == null)
				{
					Console.WriteLine("Leaf");

					int rem = 0;

					if (nd.levelNumber < prev_lev)
					{
						xmlNodes.RemoveRange(xmlNodes.Count - 1 - range, range);
						rem = 1;
					}
					prev_rem[nd.levelNumber] = rem;
					prev_lev = nd.levelNumber;


					XmlElement op = doc.CreateElement("operator");

					el = doc.CreateElement("name");
					el.InnerText = nd.oper;
					op.AppendChild(el);

					el = doc.CreateElement("param");
					el.SetAttribute("type", "name");
					el.SetAttribute("num", "1");
					el.InnerText = nd.name1;
					op.AppendChild(el);
					// An IN leaf converts its subselect with a recursive SQLToXML and embeds that
					// document's markup, from a fixed character offset on, as a param of type
					// query. cond_to_sql later reads that param back as a bracketed subquery.
					if (nd.oper.ToUpper() == "IN")
					{
						Console.WriteLine("Recursive call: " + nd.subselect);

						SQLParser sp = new SQLParser(nd.subselect);
						XmlDocument Subdoc = SQLToXML(sp);

						op.SetAttribute("type", "multiple");
						XmlElement paramNode = doc.CreateElement("param");
						paramNode.SetAttribute("type", "query");
						paramNode.SetAttribute("num", "2");
						paramNode.InnerXml = Subdoc.InnerXml.Substring(531);
						op.AppendChild(paramNode);
					}
					else
					{
						op.SetAttribute("type", "comparison");
						el = doc.CreateElement("param");
						el.SetAttribute("type", "name");
						el.SetAttribute("num", "2");
						el.InnerText = nd.name2;
						op.AppendChild(el);
					}

					// In Main's query, AND at level 0 has pushed one operator_group. Count is then
					// 1 and rem is 0, so both level-1 leaves go to index 0 and become that group's
					// children.
					if (nd.levelNumber == 0 || nd.levelNumber > xmlNodes.Count)
						xmlNodes.Add(op);
					else
					{
						ap = (XmlElement)xmlNodes[xmlNodes.Count - (1 + rem)];
						ap.AppendChild(op);
					}
				}

				else 
				if (nd.right.right == null && nd.right.left == null &&
				    nd.left.right == null && nd.left.left == null)
				{
					// A joiner over two leaves opens one operator_group for the two leaves that
					// follow it in preorder; prev_rem records one entry.
					Console.WriteLine("L and R Leaf");

					// Climbing back to this level pops the finished subtree and opens a group
					// operator under the entry second from the top, so two entries are recorded.
					if (nd.levelNumber < prev_lev)
					{
						xmlNodes.RemoveRange(xmlNodes.Count - 1 - range, range);
						XmlElement og = doc.CreateElement("operator");
						og.SetAttribute("type", "group");
						ap = (XmlElement)xmlNodes[xmlNodes.Count - 2];
						ap.AppendChild(og);
						xmlNodes.Add(og);
						prev_rem[nd.levelNumber] = 2;
					}
					else prev_rem[nd.levelNumber] = 1;
					prev_lev = nd.levelNumber;

					XmlElement oa = doc.CreateElement("operator_group");
					oa.SetAttribute("joiner", nd.condition);

					if (nd.levelNumber == 0 || nd.levelNumber > xmlNodes.Count)
						xmlNodes.Add(oa);
					else
					{
						ap = (XmlElement)xmlNodes[xmlNodes.Count - 1];
						ap.AppendChild(oa);
						xmlNodes.Add(oa);
					}
				}

				else 
				if (nd.right != null && nd.left != null &&
				    ((nd.right.name1 != null && nd.left.name1 == null) ||
				     (nd.right.name1 == null && nd.left.name1 != null)) ||
				    ((nd.right.name1 == null && nd.left.name1 != null) ||
				     (nd.right.name1 != null && nd.left.name1 == null)))
				{
					// A joiner over a leaf and a joiner pushes an operator_group plus a group
					// operator under it. Two entries are recorded, or three when a climbing group
					// operator is also opened.
					Console.WriteLine("L or R Leaf");

					if (nd.levelNumber < prev_lev)
					{
						xmlNodes.RemoveRange(xmlNodes.Count - 1 - range, range);
						XmlElement og = doc.CreateElement("operator");
						og.SetAttribute("type", "group");
						ap = (XmlElement)xmlNodes[xmlNodes.Count - 2];
						ap.AppendChild(og);
						xmlNodes.Add(og);
						prev_rem[nd.levelNumber] = 3;
					}
					else prev_rem[nd.levelNumber] = 2;
					prev_lev = nd.levelNumber;

					XmlElement oa = doc.CreateElement("operator_group");
					oa.SetAttribute("joiner", nd.condition);

					// At level 0 the group is only pushed, so it becomes xmlNodes[0] and is
					// attached to the query at the end.
					if (nd.levelNumber == 0) xmlNodes.Add(oa);
					else
					{
						ap = (XmlElement)xmlNodes[xmlNodes.Count - 1];
						ap.AppendChild(oa);
						xmlNodes.Add(oa);
					}

					XmlElement ob = doc.CreateElement("operator");
					ob.SetAttribute("type", "group");
					ap = (XmlElement)xmlNodes[xmlNodes.Count - 1];
					ap.AppendChild(ob);
					xmlNodes.Add(ob);
				}

				else 
				if (nd.right != null && nd.left != null &&
				    nd.right.name1 == null && nd.right.name2 == null &&
				    nd.left.name1  == null && nd.left.name2  == null)
				{
				
					// A joiner over two joiners records two entries, an operator_group and a group
					// operator under it; it pops when climbing but opens no extra group.
					Console.WriteLine("L and R non-Leaf");

					if (nd.levelNumber < prev_lev)
					{
						xmlNodes.RemoveRange(xmlNodes.Count - 1 - range, range);
					}
					prev_lev = nd.levelNumber;
					prev_rem[nd.levelNumber] = 2;

					XmlElement oa = doc.CreateElement("operator_group");
					oa.SetAttribute("joiner", nd.condition);

					if (nd.levelNumber == 0) xmlNodes.Add(oa);
					else
					{
						ap = (XmlElement)xmlNodes[xmlNodes.Count - 1];
						ap.AppendChild(oa);
						xmlNodes.Add(oa);
					}

					XmlElement ob = doc.CreateElement("operator");
					ob.SetAttribute("type", "group");
					ap = (XmlElement)xmlNodes[xmlNodes.Count - 1];
					ap.AppendChild(ob);
					xmlNodes.Add(ob);
				}
			}

			// The first pushed entry is the root of the where tree and the one element attached
			// directly to the query.
			ap = (XmlElement)xmlNodes[0];
			queryNode.AppendChild(ap);
		}
	}

	private void addGroupBy(XmlDocument doc, SQLParser p, XmlNode queryNode)
	{
		XmlElement el;

		// Only a query with a group by clause has this qualifier.
		if (p.groupingList.Count != 0)
		{
			XmlNode groupNode = queryNode.AppendChild(doc.CreateElement("qualifier"));
			el = doc.CreateElement("name");
			el.InnerText = "group by";
			groupNode.AppendChild(el);

			foreach (string s in p.groupingList)
			{
				el = doc.CreateElement("value");
				el.InnerText = s;
				groupNode.AppendChild(el);
			}
		}
	}

	/// <summary>
	/// Rewrites sql from the current document without reparsing, so XmlDoc stays as given.
	/// </summary>
	public string TransformDocument()
	{
		sql = query_to_sql(xmldoc.DocumentElement);
		return sql;
	}

	// The reverse of SQLToXML: reads its layout back into SQL text, clause by clause.
	private string query_to_sql(XmlNode queryNode)
	{
		// Columns and tables are each comma-joined in document order, and where and qualifier
		// parts are appended as met. Main's query gives SELECT bla, bla, bla FROM test, test2
		// WHERE ... GROUP BY bla, more_bla.
		string cols = "";
		string tabs = "";
		string rest = "";

		foreach (XmlNode n in queryNode.ChildNodes)
		{
			switch (n.Name)
			{
				case "column":
					cols = append(cols, ", ", name_to_sql(n));
					break;
				case "table":
					tabs = append(tabs, ", ", name_to_sql(n));
					break;
				case "operator":
				case "operator_group":
					rest += " WHERE " + cond_to_sql(n, null);
					break;
				case "qualifier":
					string vals = "";
					foreach (XmlNode v in n.SelectNodes("value")) vals = append(vals, ", ", v.InnerText);
					rest += " " + n["name"].InnerText.ToUpper() + " " + vals;
					break;
			}
		}

		return queryNode["type"].InnerText.ToUpper() + " " + cols + " FROM " + tabs + rest;
	}

	/// <summary>
	/// Needs a name child; table and alias wrap it as in t.bla b.
	/// </summary>
	private string name_to_sql(XmlNode n)
	{
		string s = n["name"].InnerText;
		if (n["table"] != null) s = n["table"].InnerText + "." + s;
		if (n["alias"] != null) s += " " + n["alias"].InnerText;
		return s;
	}

	// An operator of type "group" has no joiner of its own and takes the one of the
	// operator_group around it.
	private string cond_to_sql(XmlNode n, string joiner)
	{
		// Groups join their children with the joiner, and only an operator_group below another
		// element gets brackets, so Main's top group reads a < b AND x in (...) without brackets.
		string s = "";

		if (n.Name == "operator_group" || n.Attributes["type"].Value == "group")
		{
			if (n.Name == "operator_group") joiner = n.Attributes["joiner"].Value;
			foreach (XmlNode c in n.ChildNodes) s = append(s, " " + joiner + " ", cond_to_sql(c, joiner));
			return (n.Name == "operator" || n.ParentNode.Name == "query") ? s : "(" + s + ")";
		}

		// A leaf reads param 1, the operator name and then param 2. A multiple operator's second
		// param holds a query element, which is converted back and bracketed.
		XmlNode p2 = n.SelectSingleNode("param[@num='2']");
		s = n.SelectSingleNode("param[@num='1']").InnerText + " " + n["name"].InnerText + " ";
		if (n.Attributes["type"].Value == "multiple") return s + "(" + query_to_sql(p2["query"]) + ")";
		return s + p2.InnerText;
	}

	/// <summary>
	/// Puts the separator only between items: appending b to "a" with ", " gives "a, b", and to ""
	/// gives "b".
	/// </summary>
	private string append(string list, string separator, string item)
	{
		return (list == "") ? item : list + separator + item;
	}
}
