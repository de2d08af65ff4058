// Stand-in for EPocalipse's FilterReader over Windows' IFilter components, which can't be had here:
// it reads the file as text.
using System.IO;

namespace EPocalipse.IFilter
{
    public enum IFilterReturnCode : uint
    {
        S_OK = 0
    }

    public class FilterReader : StreamReader
    {
        public FilterReader(string fileName) : base(fileName, true)
        {
        }
    }
}
