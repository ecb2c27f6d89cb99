// Stand-in for the QQ2564874169.Miniblink browser control, which wraps a Windows-only browser.
// It renders nothing: it keeps what is bound and writes calls into the page to standard output.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QQ2564874169.Miniblink
{
    public class NetFuncContext
    {
        public object[] Paramters { get; set; }
    }

    public class NetFunc
    {
        public string Name { get; }

        public Func<NetFuncContext, object> Func { get; }

        public NetFunc(string name, Func<NetFuncContext, object> func)
        {
            Name = name;
            Func = func;
        }
    }

    public class MiniblinkBrowser : Control
    {
        private readonly List<object> jsObjects = new List<object>();

        private readonly Dictionary<string, NetFunc> netFuncs = new Dictionary<string, NetFunc>();

        private string uri;

        public void RegisterJsFunc(object target)
        {
            jsObjects.Add(target);
        }

        public void BindNetFunc(NetFunc func, bool bindToSubFrame)
        {
            netFuncs[func.Name] = func;
        }

        public void LoadUri(string uri)
        {
            this.uri = uri;
        }

        public object CallJsFunc(string name, params object[] args)
        {
            Console.WriteLine(name + "(" + string.Join(", ", args) + ")");
            return null;
        }
    }
}
