/*
 * Answers path lookups against a file tree that is fetched from the data source on first use and
 * then kept; each lookup method delegates to the cached root node.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using PageFiles.Tree;

using Torbeno.Mobile.Data;

namespace Torbeno.Mobile
{
    public class FileRepository: IFileRepository
    {
        private readonly ZaltenexDataSource Source;

        private RootNode _Root;
        private RootNode Root
        {
            get 
            {
                // The first access blocks the calling thread until the tree fetch finishes; later
                // accesses reuse the stored root without contacting the source again.
                if(_Root is null)
                    _Root = Task.Run(async()=>{ return await Source.GetFileTree();}).Result;
                return _Root; 
            }
        }

        public FileRepository(ZaltenexDataSource source)
        {
            Source = source;
        }

        #region Implementation of IFileRepository

        public Node GetSingleByPath(string path) => Root.GetSingleByPath(path);

        public FileNode GetFileByPath(string path) => Root.GetFileByPath(path);

        public IEnumerable<Node> GetByPath(string path) => Root.GetByPath(path, false);

        #endregion

        #region Implementation of IRepository<Node>

        public Task<IList<Node>> GetAllAsync()
        {
            throw new NotImplementedException();
        }

        #endregion
    }

}
