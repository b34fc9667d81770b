/*
 * Turns the where list from SQLParser, where conditions alternate with AND or OR, into a binary
 * tree of Node. It then flattens that tree in preorder into whereClauseNodes, with each node's
 * depth. Joiners fold to the left, so "a AND b OR c" becomes OR(AND(a, b), c). A fully bracketed
 * condition goes through SQLParser again to become its own subtree. whereClauseNodes stays null
 * when the list is empty.
 */
using System;
using System.Collections;

class ParseWhere
{
	public ArrayList whereClauseNodes;

	private ArrayList whereClause;

	public ParseWhere(ArrayList new_where)
	{
		this.whereClause = new_where;
		foreach (string s in this.whereClause)
		{
			Console.WriteLine(s);
		}
		Node curr_Node = null;

		foreach (string s in this.whereClause)
		{
			curr_Node = treat_token(curr_Node, s);
		}

		if (curr_Node != null)
		{
			whereClauseNodes = new ArrayList();
			store_tree(curr_Node, -1);
		}
	}

	/// <summary>
	/// The first call passes -1, so the root gets level 0 and each child gets one more than its
	/// parent.
	/// </summary>
	private void store_tree(Node t, int level)
	{
		level++;
		t.levelNumber = level;
		whereClauseNodes.Add(t);
		if (t.left != null) store_tree(t.left, level);
		if (t.right != null) store_tree(t.right, level);
	}
		
	/// <summary>
	/// Adds one list entry to the tree and returns the new root. A joiner becomes the root, with
	/// the old tree on its left. A condition fills the first empty slot among root, left and right.
	/// </summary>
	private Node treat_token(Node tree, string t)
	{
		Node _new_node = new Node();

		if ((t == "AND") || (t == "OR"))
		{
			Console.WriteLine("Cond Left");
			_new_node = create_new_cond_node(t);
			_new_node.left = tree;
			tree = _new_node;
		}
		else
		{
			if (t[0] == '(')
			{
				// Strips the outer brackets and reuses SQLParser's where splitting by wrapping the
				// inner text in a dummy select.
				SQLParser s = new SQLParser("select * from dummy where " + t.Substring(1, t.Length - 2));
				Node new_tr = null;
				foreach (string s1 in s.whereClause)
				{
					new_tr = treat_token(new_tr, s1);
				}
				
				if (tree == null) tree = new_tr;
				else
				if (tree.left == null) tree.left = new_tr;
				else
				if (tree.right == null) tree.right = new_tr;
			}
			else
			{
				_new_node = create_new_node(t);

				if (tree == null) tree = _new_node;
				else
				if (tree.left == null) tree.left = _new_node;
				else
				if (tree.right == null) tree.right = _new_node;
			}
		}

		return tree;
	}

	private Node create_new_node(string expr)
	{
		Node new_node = new Node();

		string [] tokens = expr.Split(' ');

		// A condition needs at least two words, and three unless the second is IN; the second operand
		// is every word from the third on, and the IN subquery is the text between the first '(' and
		// the last ')'.
		if (tokens[1].ToUpper() == "IN")
		{
			new_node.name1 = tokens[0];
			new_node.oper = tokens[1];
			new_node.subselect = expr.Substring(expr.IndexOf('(') + 1, expr.LastIndexOf(')') - expr.IndexOf('(') - 1);
		}
		else
		{
			new_node.name1 = tokens[0];
			new_node.name2 = String.Join(" ", tokens, 2, tokens.Length - 2);
			new_node.oper = tokens[1];
		}

		return new_node;
	}

	private Node create_new_cond_node(string cond)
	{
		Node new_node = new Node();
		new_node.condition = cond;

		return new_node;
	}
}
