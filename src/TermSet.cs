/*
 * A sorted, duplicate-free set of strings that also carries the id of the document it belongs to.
 */
using System.Collections.Generic;

namespace MegaServ
{
    //SortedSet<string> aTermSet - Все записи
    public class TermSet : SortedSet<string>
    {
        public TermSet(int docId)
        {
            DocId = docId;
        }
        public int DocId { get; set; }

    }

    



}
