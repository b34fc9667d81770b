/*
 * Checks that QueryParser turns SQL text into an XML document and turns that document back into
 * SQL, comparing results with literal expected strings. Every way in is tried: constructors, the
 * Query and XmlDoc setters, and ParseQuery or TransformDocument with and without an argument. One
 * test runs the program's entry point with Console output captured and checks only its last
 * printed line. Round-trip tests parse SQL, render it back and then parse the rendered text, so
 * the two directions are checked against each other.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

// One class, so that no other test writes to the console while the program's output is read.
public class QueryParserTests
{
	/// <summary>
	/// Expected XML for the query parsed at the start of XmlToSqlThroughEveryPathAndBack; the
	/// program's last output line must also end with it. The less-than operator appears escaped as
	/// &amp;lt; inside name elements.
	/// </summary>
	const string Sample = "<query><type>select</type><column><name>bla</name></column><column><name>bla</name></column><column><name>bla</name></column><table><name>test</name></table><table><name>test2</name></table><operator_group joiner=\"AND\"><operator type=\"comparison\"><name>&lt;</name><param type=\"name\" num=\"1\">a</param><param type=\"name\" num=\"2\">b</param></operator><operator type=\"multiple\"><name>in</name><param type=\"name\" num=\"1\">x</param><param type=\"query\" num=\"2\"><query><type>select</type><column><name>xxx</name></column><table><name>yyy</name></table><operator_group joiner=\"AND\"><operator type=\"comparison\"><name>&lt;</name><param type=\"name\" num=\"1\">x</param><param type=\"name\" num=\"2\">y</param></operator><operator type=\"comparison\"><name>&lt;</name><param type=\"name\" num=\"1\">z</param><param type=\"name\" num=\"2\">1</param></operator></operator_group></query></param></operator></operator_group><qualifier><name>group by</name><value>bla</value><value>more_bla</value></qualifier></query>";

	/// <summary>
	/// Compares only the root element's OuterXml, so any XML declaration or doctype before the root
	/// never takes part in an assertion.
	/// </summary>
	static string Xml(XmlDocument doc)
	{
		return doc.DocumentElement.OuterXml;
	}

	[Fact]
	public void ProgramPrintsTheSampleQueryXmlLast()
	{
		// Console.Out is process-wide, so the original writer is kept and restored in the finally
		// block even if the entry point throws.
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try
		{
			// The entry point is invoked with no instance and a single argument, an empty string
			// array, as a static Main would receive with no command-line arguments.
			typeof(QueryParser).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
		}
		finally
		{
			Console.SetOut(console);
		}
		// TrimEnd removes trailing newlines so the last array element is the last printed line;
		// splitting on '\n' leaves a '\r' behind with Windows line endings, which is trimmed
		// below.
		string[] lines = output.ToString().TrimEnd().Split('\n');
		// The sample must follow "]>" directly on that line.
		Assert.EndsWith("]>" + Sample, lines[lines.Length - 1].TrimEnd('\r'));
	}

	[Fact]
	public void SqlToXmlThroughEveryPath()
	{
		// Covers table-qualified columns, aliases with and without a table, count(*), a table
		// alias, an IN subquery, and AND mixed with OR and brackets. In the expected XML, AND
		// binds tighter: the top-level OR group holds two group operators, each wrapping an AND
		// group.
		string sql = "select t.a, b c, t.d e, f, count(*) from tab t, tab2 where x in (select y from u) and a = 1 or (b = 2 and c <> d) group by f";
		string xml = "<query><type>select</type><column><table>t</table><name>a</name></column><column><name>b</name><alias>c</alias></column><column><table>t</table><name>d</name><alias>e</alias></column><column><name>f</name></column><column><name>count(*)</name></column><table><name>tab</name><alias>t</alias></table><table><name>tab2</name></table>"
			+ "<operator_group joiner=\"OR\"><operator type=\"group\"><operator_group joiner=\"AND\"><operator type=\"multiple\"><name>in</name><param type=\"name\" num=\"1\">x</param><param type=\"query\" num=\"2\"><query><type>select</type><column><name>y</name></column><table><name>u</name></table></query></param></operator><operator type=\"comparison\"><name>=</name><param type=\"name\" num=\"1\">a</param><param type=\"name\" num=\"2\">1</param></operator></operator_group></operator>"
			+ "<operator type=\"group\"><operator_group joiner=\"AND\"><operator type=\"comparison\"><name>=</name><param type=\"name\" num=\"1\">b</param><param type=\"name\" num=\"2\">2</param></operator><operator type=\"comparison\"><name>&lt;&gt;</name><param type=\"name\" num=\"1\">c</param><param type=\"name\" num=\"2\">d</param></operator></operator_group></operator></operator_group>"
			+ "<qualifier><name>group by</name><value>f</value></qualifier></query>";

		QueryParser q = new QueryParser(sql);
		Assert.Equal(xml, Xml(q.XmlDoc));
		// On this parser, the Query setter alone must fill XmlDoc.
		q = new QueryParser();
		q.Query = sql;
		Assert.Equal(xml, Xml(q.XmlDoc));
		Assert.Equal(xml, Xml(new QueryParser().ParseQuery(sql)));
		// ParseQuery with no argument reuses the SQL set through Query above and must give the
		// same XML.
		Assert.Equal(xml, Xml(q.ParseQuery()));
	}

	[Fact]
	public void XmlToSqlThroughEveryPathAndBack()
	{
		// Extra spaces in the input must vanish: the expected SQL has single spaces and upper-case
		// keywords, while "in" stays lower case.
		XmlDocument doc = new QueryParser("select bla, bla, bla from   test, test2 where  a < b and x in (select xxx from yyy where x < y and z < 1) group by bla, more_bla").XmlDoc;
		string sql = "SELECT bla, bla, bla FROM test, test2 WHERE a < b AND x in (SELECT xxx FROM yyy WHERE x < y AND z < 1) GROUP BY bla, more_bla";

		Assert.Equal(sql, new QueryParser(doc).Query);
		QueryParser q = new QueryParser();
		q.XmlDoc = doc;
		Assert.Equal(sql, q.Query);
		Assert.Equal(sql, new QueryParser().TransformDocument(doc));
		// With no argument, TransformDocument works on the document set through XmlDoc above.
		Assert.Equal(sql, q.TransformDocument());
		// Parsing the regenerated SQL must give Sample again.
		Assert.Equal(Sample, Xml(new QueryParser(sql).XmlDoc));
	}

	// Queries without WHERE, clauses after the table list, nested subqueries and the group-by
	// qualifier.
	[Theory]
	[InlineData("select a from t", "<query><type>select</type><column><name>a</name></column><table><name>t</name></table></query>")]
	[InlineData("select a from t order by a", "<query><type>select</type><column><name>a</name></column><table><name>t</name></table></query>")]
	[InlineData("select count(*), max(a) from t group by b order by a", "<query><type>select</type><column><name>count(*)</name></column><column><name>max(a)</name></column><table><name>t</name></table><qualifier><name>group by</name><value>b</value></qualifier></query>")]
	[InlineData("select a, b from t where x = 1", "<query><type>select</type><column><name>a</name></column><column><name>b</name></column><table><name>t</name></table><operator type=\"comparison\"><name>=</name><param type=\"name\" num=\"1\">x</param><param type=\"name\" num=\"2\">1</param></operator></query>")]
	[InlineData("select a from t where x in (select b from u where c in (select d from v))", "<query><type>select</type><column><name>a</name></column><table><name>t</name></table><operator type=\"multiple\"><name>in</name><param type=\"name\" num=\"1\">x</param><param type=\"query\" num=\"2\"><query><type>select</type><column><name>b</name></column><table><name>u</name></table><operator type=\"multiple\"><name>in</name><param type=\"name\" num=\"1\">c</param><param type=\"query\" num=\"2\"><query><type>select</type><column><name>d</name></column><table><name>v</name></table></query></param></operator></query></param></operator></query>")]
	public void ParsesEachClauseEnding(string sql, string xml)
	{
		// A lone condition sits directly under query with no operator_group, order by leaves no
		// trace, and group by becomes a qualifier.
		Assert.Equal(xml, Xml(new QueryParser(sql).XmlDoc));
	}

	// Table names and aliases come back in place, conditions in brackets where they group but
	// not at the top of a query, and a bracketed expression after an operator whole.
	[Theory]
	[InlineData("select a from t where a = 1 and (b = 2 or c = 3)", "SELECT a FROM t WHERE a = 1 AND (b = 2 OR c = 3)")]
	[InlineData("select a from t where (a = 1 and b = 2) or c = 3", "SELECT a FROM t WHERE (a = 1 AND b = 2) OR c = 3")]
	[InlineData("select t.a, b c, t.d e from tab t, tab2 where a = b or c <> d", "SELECT t.a, b c, t.d e FROM tab t, tab2 WHERE a = b OR c <> d")]
	[InlineData("select a from t where a = (b + 1) and c=(2)", "SELECT a FROM t WHERE a = (b + 1) AND c = (2)")]
	public void TurnsBackIntoSqlThatParsesTheSame(string sql, string back)
	{
		XmlDocument doc = new QueryParser(sql).XmlDoc;
		Assert.Equal(back, new QueryParser(doc).Query);
		// The rendered SQL must parse back to identical XML, not merely look alike; for example
		// "c=(2)" comes back as "c = (2)".
		Assert.Equal(Xml(doc), Xml(new QueryParser(back).XmlDoc));
	}
}
