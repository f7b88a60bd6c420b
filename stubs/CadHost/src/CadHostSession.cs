// Stand-in for the CAD host program itself: it loads a plug-in assembly as the CAD does, opens a
// drawing and runs the command line (README: starting the stand-in, its drawing format and input).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace CadHost
{
    /// <summary>
    /// One run of the host: its plug-ins, its open drawing and its command line. Input lines come
    /// from the typed queue (standard input, or a test); text the plug-ins send runs first.
    /// </summary>
    public sealed class CadHostSession
    {
        private readonly Dictionary<string, MethodInfo> _commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, object> _commandObjects = new Dictionary<Type, object>();
        private readonly List<IExtensionApplication> _applications = new List<IExtensionApplication>();
        private readonly LinkedList<string> _sent = new LinkedList<string>();
        private readonly Queue<string> _typed = new Queue<string>();
        private readonly object _inputLock = new object();
        private readonly bool _interactive;
        private bool _inputEnded;
        private int _untitledCount;

        public CadHostSession(TextWriter output, bool interactive = false)
        {
            Output = output ?? TextWriter.Null;
            _interactive = interactive;
            Current = this;
            Application.DocumentManager.Reset();
        }

        public static CadHostSession Current { get; private set; }

        /// <summary>
        /// The host this build stands in for.
        /// </summary>
#if AUTOCAD
        public static string HostName => "AutoCAD";
#elif GSTARCAD
        public static string HostName => "GstarCAD";
#else
        public static string HostName => "ZWCAD";
#endif

        public TextWriter Output { get; }

        public Document Document => Application.DocumentManager.MdiActiveDocument;

        public IReadOnlyCollection<string> CommandNames => _commands.Keys.ToList();

        public bool IsBusy { get; private set; }

        /// <summary>
        /// The name of the command that runs, empty between commands.
        /// </summary>
        public string ActiveCommand { get; private set; } = string.Empty;

        /// <summary>
        /// Registers every command method of the assembly, then creates each class implementing
        /// IExtensionApplication and calls its Initialize.
        /// </summary>
        public void LoadPlugin(string assemblyPath)
        {
            LoadPlugin(Assembly.LoadFrom(Path.GetFullPath(assemblyPath)));
        }

        public void LoadPlugin(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types.Where(type => type != null).ToArray();
            }

            foreach (var method in types.SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)))
            {
                foreach (var attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                {
                    _commands[attribute.GlobalName] = method;
                }
            }

            foreach (var type in types.Where(type => typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface))
            {
                var application = (IExtensionApplication)Activator.CreateInstance(type, true);
                _applications.Add(application);
                Guard(application.Initialize);
            }

            Write("\nLoaded " + assembly.GetName().Name + ": " + _commands.Count + " commands.");
        }

        /// <summary>
        /// Opens a drawing file of the stand-in's format, or a new empty drawing when the path is
        /// empty.
        /// </summary>
        public Document OpenDrawing(string path)
        {
            var database = new Database(string.IsNullOrWhiteSpace(path), false);
            string name;
            if (string.IsNullOrWhiteSpace(path))
            {
                _untitledCount++;
                name = "Drawing" + _untitledCount + ".dwg";
            }
            else
            {
                database.ReadDwgFile(path, FileShare.Read, false, null);
                name = database.Filename;
            }

            var document = new Document(database, name);
            Application.DocumentManager.Open(document);
            return document;
        }

        /// <summary>
        /// Adds lines as if typed on the command line.
        /// </summary>
        public void Type(params string[] lines)
        {
            lock (_inputLock)
            {
                foreach (var line in lines)
                {
                    _typed.Enqueue(line ?? string.Empty);
                }

                Monitor.PulseAll(_inputLock);
            }
        }

        /// <summary>
        /// Runs queued input until none is left.
        /// </summary>
        public void RunPending()
        {
            while (TryTake(false, out var line))
            {
                Execute(line);
            }
        }

        /// <summary>
        /// Queues text a plug-in sends: each space or line break is Enter, except inside
        /// parentheses or quotes.
        /// </summary>
        internal void Send(string text)
        {
            lock (_inputLock)
            {
                foreach (var token in SplitSentText(text))
                {
                    _sent.AddLast(token);
                }

                Monitor.PulseAll(_inputLock);
            }
        }

        internal void Write(string message)
        {
            foreach (var line in (message ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
            {
                if (line.Length > 0)
                {
                    Output.WriteLine(line);
                }
            }

            Output.Flush();
        }

        /// <summary>
        /// Shows the prompt and returns the next input line; null when cancelled (ESC) or when no
        /// input is left.
        /// </summary>
        internal string Prompt(string message)
        {
            Output.Write(message + " ");
            if (!TryTake(_interactive, out var line) || string.Equals(line.Trim(), "ESC", StringComparison.OrdinalIgnoreCase))
            {
                Output.WriteLine("*Cancel*");
                Output.Flush();
                return null;
            }

            Output.WriteLine(line);
            Output.Flush();
            return line.Trim();
        }

        /// <summary>
        /// A line is a command name, optionally followed by the answer to its first prompt.
        /// </summary>
        public void Execute(string line)
        {
            var text = (line ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return;
            }

            if (text.StartsWith("(", StringComparison.Ordinal))
            {
                Output.WriteLine("Command: " + text);
                Guard(() => new Lisp(this).Run(text));
                Output.Flush();
                return;
            }

            var space = text.IndexOf(' ');
            if (space > 0)
            {
                lock (_inputLock)
                {
                    _sent.AddFirst(text.Substring(space + 1).Trim());
                }

                text = text.Substring(0, space);
            }

            var name = text.TrimStart('_', '.', '-', '\'').ToUpperInvariant();
            var document = Document;
            Output.WriteLine("Command: " + text);
            IsBusy = true;
            ActiveCommand = name;
            try
            {
                if (_commands.TryGetValue(name, out var method) || NativeCommands.Has(name))
                {
                    document?.RaiseCommandWillStart(name);
                    var cancelled = false;
                    var failed = !Guard(() =>
                    {
                        if (method != null)
                        {
                            Invoke(method);
                        }
                        else
                        {
                            cancelled = !NativeCommands.Run(this, name);
                        }
                    });
                    if (failed)
                    {
                        document?.RaiseCommandFailed(name);
                    }
                    else if (cancelled)
                    {
                        document?.RaiseCommandCancelled(name);
                    }
                    else
                    {
                        document?.RaiseCommandEnded(name);
                    }
                }
                else
                {
                    document?.RaiseUnknownCommand(name);
                    Write("\nUnknown command \"" + text + "\".");
                }
            }
            finally
            {
                ActiveCommand = string.Empty;
                IsBusy = false;
                Output.Flush();
            }
        }

        /// <summary>
        /// Runs a command whose prompts take these answers first, as LISP's command function does.
        /// </summary>
        internal void RunWithAnswers(string command, IList<string> answers)
        {
            lock (_inputLock)
            {
                for (var i = answers.Count - 1; i >= 0; i--)
                {
                    _sent.AddFirst(answers[i]);
                }
            }

            var busy = IsBusy;
            var active = ActiveCommand;
            Execute(command);
            IsBusy = busy;
            ActiveCommand = active;
        }

        /// <summary>
        /// Calls Terminate on every loaded plug-in.
        /// </summary>
        public void Close()
        {
            foreach (var application in _applications)
            {
                Guard(application.Terminate);
            }

            _applications.Clear();
        }

        internal bool TryTake(bool wait, out string line)
        {
            lock (_inputLock)
            {
                while (true)
                {
                    if (_sent.Count > 0)
                    {
                        line = _sent.First.Value;
                        _sent.RemoveFirst();
                        return true;
                    }

                    if (_typed.Count > 0)
                    {
                        line = _typed.Dequeue();
                        return true;
                    }

                    if (!wait || _inputEnded)
                    {
                        line = null;
                        return false;
                    }

                    Monitor.Wait(_inputLock);
                }
            }
        }

        internal bool InputFinished
        {
            get
            {
                lock (_inputLock)
                {
                    return _inputEnded && _sent.Count == 0 && _typed.Count == 0;
                }
            }
        }

        internal void EndInput()
        {
            lock (_inputLock)
            {
                _inputEnded = true;
                Monitor.PulseAll(_inputLock);
            }
        }

        private void Invoke(MethodInfo method)
        {
            object target = null;
            if (!method.IsStatic && !_commandObjects.TryGetValue(method.DeclaringType, out target))
            {
                target = Activator.CreateInstance(method.DeclaringType, true);
                _commandObjects[method.DeclaringType] = target;
            }

            method.Invoke(target, null);
        }

        /// <summary>
        /// Runs the action and reports what it throws; false when it threw.
        /// </summary>
        private bool Guard(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (System.Exception exception)
            {
                var inner = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
                Write("\nError: " + inner.GetType().Name + ": " + inner.Message);
                return false;
            }
        }

        private static IEnumerable<string> SplitSentText(string text)
        {
            var builder = new StringBuilder();
            var depth = 0;
            var quoted = false;
            foreach (var ch in text ?? string.Empty)
            {
                if (ch == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && ch == '(')
                {
                    depth++;
                }
                else if (!quoted && ch == ')')
                {
                    depth--;
                }

                if (!quoted && depth <= 0 && (ch == ' ' || ch == '\n' || ch == '\r'))
                {
                    if (ch != '\r')
                    {
                        yield return builder.ToString();
                    }

                    builder.Clear();
                    continue;
                }

                builder.Append(ch);
            }

            if (builder.Length > 0)
            {
                yield return builder.ToString();
            }
        }

        /// <summary>
        /// The stand-in program: CadHost.X.exe plugin.dll [drawing]. Reads the command line from
        /// standard input; the end of input ends the program.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var session = new CadHostSession(Console.Out, interactive: true);
            session.OpenDrawing(args.Length > 1 ? args[1] : null);
            if (args.Length > 0)
            {
                session.LoadPlugin(args[0]);
            }

            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    session.Type(line);
                }

                session.EndInput();
            })
            {
                IsBackground = true
            };
            reader.Start();

            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (sender, eventArgs) =>
            {
                if (session.IsBusy)
                {
                    return;
                }

                if (session.TryTake(false, out var line))
                {
                    session.Execute(line);
                }
                else if (session.InputFinished)
                {
                    timer.Stop();
                    session.Close();
                    System.Windows.Forms.Application.ExitThread();
                }
            };
            timer.Start();
            System.Windows.Forms.Application.Run();
            return 0;
        }
    }
}
