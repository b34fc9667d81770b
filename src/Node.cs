/// <summary>
/// Either an AND/OR joiner with up to two children or one comparison leaf; levelNumber holds its
/// depth in the tree.
/// </summary>
class Node
{
	public int levelNumber = 0;
	public string condition = null;
	public string name1 = null;
	public string name2 = null;
	public string oper = null;
	public Node left = null;
	public Node right = null;
	public string subselect = null;
}
