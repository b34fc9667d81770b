/*
 * Parses one fixed SELECT with a nested IN subquery and prints the XML built from it.
 */
using System;

class MainClass
{
  public static void Main(string[] args) 
  {
    QueryParser q = new QueryParser("select bla, bla, bla from   test, test2 where  a < b and x in (select xxx from yyy where x < y and z < 1) group by bla, more_bla");
    Console.WriteLine(q.XmlDoc.InnerXml);
  }

}
