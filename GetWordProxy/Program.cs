using System;
using System.Windows.Forms;

namespace CSharp
{
    static class Program
    {
        /// <summary>
        /// GetWordProxy.exe: "-show" shows the form; two pipe handles make it serve its methods
        /// over SimplePipeRpc.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Form1(args));
        }
    }
}
