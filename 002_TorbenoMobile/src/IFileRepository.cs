/*
 * Extends the Node repository with path lookups returning one Node, one FileNode, or a sequence of
 * nodes.
 */
using PageFiles.Tree;
using System.Collections.Generic;

namespace Torbeno.Mobile
{
	public interface IFileRepository : IRepository<Node>
	{
		Node GetSingleByPath(string path);
        FileNode GetFileByPath(string path);
        IEnumerable<Node> GetByPath(string path);
	}
}
