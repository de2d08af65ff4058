/*
 * Holds one configured task: its name, its idx id and its option string.
 */
using System;

namespace MegaServ
{
    public class ServTask
    {
        public String Name { get; set; }
        public String Id { get; set; }

        public String Option { get; set; }

    }
}
