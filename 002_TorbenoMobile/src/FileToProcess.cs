/*
 * Pairs an integer id with a list of paths. The list reference is stored as given, and only
 * subclasses can replace either value.
 */
using System.Collections.Generic;

namespace Torbeno.Mobile
{
    public class FileToProcess
    {
        public int Id { get; protected set; }
        public List<string> Paths { get; protected set; }

        public FileToProcess(int id, List<string> paths)
        {
            Id = id;
            Paths = paths;
        }
    }
}
