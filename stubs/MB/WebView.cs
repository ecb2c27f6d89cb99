// Stand-in for the MB browser wrapper (WebView, MBApi and their event arguments), which wraps a
// Windows-only browser. It renders nothing: a page's calls to bound functions are read from
// standard input, one per line ("Name" or "Name argument"), and calls into the page are written to
// standard output as "name(arg, ...)".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MB
{
    public delegate long wkeJsNativeFunction(IntPtr jsExecState, IntPtr param);

    public class TitleChangeEventArgs : EventArgs
    {
        public string Title { get; set; }
    }

    public class ConsoleEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class DownloadEventArgs2 : EventArgs
    {
        public string URL { get; set; }
    }

    public static class MBApi
    {
        // The arguments of the call being run; jsArg hands out their index.
        internal static string[] CurrentArgs = new string[0];

        public static int jsArgCount(IntPtr jsExecState)
        {
            return CurrentArgs.Length;
        }

        /// <summary>
        /// In this stub jsArg returns the index itself, which ToNetValue uses to pick from
        /// CurrentArgs. In miniblink, jsArg returns a handle to the argument's JS value.
        /// </summary>
        public static long jsArg(IntPtr jsExecState, int index)
        {
            return index;
        }
    }

    public class WebView
    {
        private Form form;

        private string url;

        private readonly Dictionary<string, wkeJsNativeFunction> functions = new Dictionary<string, wkeJsNativeFunction>();

        public event EventHandler<TitleChangeEventArgs> OnTitleChange;

        public void Bind(Form form, bool isTransparent)
        {
            this.form = form;
            new Thread(ReadCalls) { IsBackground = true }.Start();
        }

        public void BindFunction(string name, wkeJsNativeFunction function, uint argCount)
        {
            functions[name] = function;
        }

        public void LoadURL(string url)
        {
            this.url = url;
            string path = url.Replace('\\', Path.DirectorySeparatorChar);
            form.BeginInvoke(new Action(() =>
            {
                Match title = File.Exists(path) ? Regex.Match(File.ReadAllText(path), "<title>(.*?)</title>", RegexOptions.Singleline) : Match.Empty;
                if (title.Success)
                {
                    OnTitleChange?.Invoke(this, new TitleChangeEventArgs { Title = title.Groups[1].Value });
                }
            }));
        }

        public string GetURL()
        {
            return url;
        }

        public void CallJsFunc(string name, params object[] args)
        {
            Console.WriteLine(name + "(" + string.Join(", ", args) + ")");
        }

        public object ToNetValue(long value, bool isObject)
        {
            return MBApi.CurrentArgs[value];
        }

        private void ReadCalls()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] call = line.Trim().Split(new[] { ' ' }, 2);
                form.Invoke(new Action(() =>
                {
                    wkeJsNativeFunction function;
                    if (!functions.TryGetValue(call[0], out function))
                    {
                        Console.Error.WriteLine("unknown function: " + call[0]);
                        return;
                    }
                    MBApi.CurrentArgs = call.Length > 1 ? new[] { call[1] } : new string[0];
                    function(IntPtr.Zero, IntPtr.Zero);
                }));
            }
        }
    }
}
