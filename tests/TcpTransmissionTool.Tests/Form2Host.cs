/*
 * Runs Form2 on its own UI thread inside a new temp folder, with Console input and output replaced
 * so that page calls can be scripted and calls into the page captured. Type queues a line to be
 * read, Output returns everything written so far, and WaitFor and WaitForOutput poll until a
 * condition holds or time runs out. Console and the current directory are shared by the whole
 * process, so test parallelisation is turned off for the assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MySqlite;
using Newtonsoft.Json;
using TcpTransmissionTool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TcpTransmissionTool.Tests
{
    /// <summary>
    /// Runs Form2 as Program does, in a folder of its own: the page's calls are typed on its
    /// standard input and what it pushes to the page is read from its standard output.
    /// </summary>
    sealed class Form2Host : IDisposable
    {
        private readonly LineFeed input = new LineFeed();
        private readonly Capture output = new Capture();
        private readonly Thread thread;
        public readonly string Dir;
        public Form2 Form;

        public Form2Host(ServerInfo saved, string dir = null)
        {
            // Each host gets a new GUID folder unless dir is given. The restart test passes dir to
            // reuse a folder and its saved settings.
            Dir = dir ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Directory.CreateDirectory(Path.Combine(Dir, "html"));
            // Copies index.html from the test output folder so the page exists under the new
            // current directory.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "html", "index.html"), Path.Combine(Dir, "html", "index.html"), true);
            Environment.CurrentDirectory = Dir;
            // When saved is given, it is stored as JSON under the key "ServerInfo" in sqlite.data
            // before Form2 starts. With null, the folder's existing database is left as it is.
            if (saved != null)
            {
                DbHelper db = new DbHelper("sqlite.data");
                db.CreateDatabase();
                db.CreateTable(typeof(SqliteKeyValues));
                SqliteKeyValues.Save(db, "ServerInfo", JsonConvert.SerializeObject(saved));
            }
            // Console is redirected before Form2 is created, so everything it reads and writes
            // goes through these objects.
            Console.SetIn(input);
            Console.SetOut(output);
            var loaded = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                Form = new Form2();
                // The Load event releases the wait below. If the form does not load within 20
                // seconds, the failure message includes what Form2 had written by then.
                Form.Load += (s, e) => loaded.Set();
                // Exceptions on the UI thread are written into the captured output, so they show
                // up in Output.
                Application.ThreadException += (s, e) => Console.WriteLine(e.Exception);
                Application.Run(Form);
            });
            thread.Start();
            Assert.True(loaded.Wait(20000), "Form2 did not load: " + Output);
        }

        public static ServerInfo Local(int port = 0)
        {
            // A port of 0 means a free port is picked.
            return new ServerInfo { Ip = "127.0.0.1", Port = port == 0 ? FreePort() : port };
        }

        public static int FreePort()
        {
            // Port 0 makes the OS choose a free port. The listener is then stopped so that Form2
            // can bind the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Socket Connect(string fromIp, int port)
        {
            // The 10-second receive timeout makes a missing reply throw instead of hanging the
            // test.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
            // Binding the local end to fromIp makes the server see that address as the client's.
            socket.Bind(new IPEndPoint(IPAddress.Parse(fromIp), 0));
            socket.Connect(IPAddress.Loopback, port);
            return socket;
        }

        public void Type(string line)
        {
            input.Lines.Add(line);
        }

        public string Output
        {
            get { return output.Text; }
        }

        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked first and then every 50 ms. After ms milliseconds this
                // returns false instead of throwing.
                if (watch.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public bool WaitForOutput(string text, int ms = 10000)
        {
            return WaitFor(() => Output.Contains(text), ms);
        }

        public void Dispose()
        {
            // Close has to run on the form's thread, hence Invoke, and Join waits for
            // Application.Run to return. CompleteAdding then makes ReadLine return null, which
            // ends the stub's reader loop.
            Form.Invoke(new Action(Form.Close));
            thread.Join();
            input.Lines.CompleteAdding();
        }

        private class LineFeed : TextReader
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public override string ReadLine()
            {
                string line;
                // Blocks until a line is typed. Once CompleteAdding has been called and no lines
                // remain, it returns null, the same as end of input.
                return Lines.TryTake(out line, Timeout.Infinite) ? line : null;
            }
        }

        private class Capture : TextWriter
        {
            private readonly StringBuilder text = new StringBuilder();

            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            /// <summary>
            /// Both Write overloads lock, because the UI thread, background threads and the test
            /// read and write at the same time. TextWriter's other write methods end up in these
            /// two.
            /// </summary>
            public override void Write(char value)
            {
                lock (text) text.Append(value);
            }

            public override void Write(string value)
            {
                lock (text) text.Append(value);
            }

            public string Text
            {
                get { lock (text) return text.ToString(); }
            }
        }
    }
}
