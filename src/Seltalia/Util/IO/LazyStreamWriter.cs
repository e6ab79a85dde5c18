using System.IO;
using System.Text;

namespace Seltalia.Util.IO
{
    /// <summary>
    /// Appends UTF-8 text to a file. The file is opened here, so a file that another holder has
    /// locked throws IOException at construction; the text reaches the file on Flush and Close.
    /// </summary>
    public class LazyStreamWriter : StreamWriter
    {
        public LazyStreamWriter(string path) : base(path, true, Encoding.UTF8)
        {
        }
    }
}
