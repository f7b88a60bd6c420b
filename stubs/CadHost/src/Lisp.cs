// Stand-in for the CAD host's LISP: only the few functions the plug-ins send (vl-load-com, if,
// progn, setq, handent, command, princ, prompt); anything else is reported as undefined.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CadHost
{
    /// <summary>
    /// Parses LISP text form by form and evaluates a few functions, keeping setq values in a
    /// case-insensitive table.
    /// </summary>
    internal sealed class Lisp
    {
        private readonly CadHostSession _session;
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Lisp(CadHostSession session)
        {
            _session = session;
        }

        /// <summary>
        /// An entity name: what handent returns and command passes on as the entity's handle.
        /// </summary>
        private sealed class EntityName
        {
            public string Handle;
        }

        private sealed class Symbol
        {
            public string Name;
        }

        public void Run(string text)
        {
            var position = 0;
            while (true)
            {
                SkipSpace(text, ref position);
                if (position >= text.Length)
                {
                    return;
                }

                Evaluate(Read(text, ref position));
            }
        }

        private object Evaluate(object form)
        {
            if (form is Symbol symbol)
            {
                return string.Equals(symbol.Name, "nil", StringComparison.OrdinalIgnoreCase) ? null : _variables.TryGetValue(symbol.Name, out var value) ? value : null;
            }

            if (!(form is List<object> list) || list.Count == 0)
            {
                return form;
            }

            var name = (list[0] as Symbol)?.Name?.ToLowerInvariant();
            var args = list.Skip(1).ToList();
            switch (name)
            {
                case "vl-load-com":
                // Unlike AutoLISP, princ prints nothing here and returns nil rather than its
                // argument.
                case "princ":
                    return null;
                case "progn":
                    return args.Select(Evaluate).ToList().LastOrDefault();
                case "if":
                    return Evaluate(args[0]) != null ? Evaluate(args[1]) : args.Count > 2 ? Evaluate(args[2]) : null;
                // Takes only one symbol/value pair, unlike AutoLISP's setq, which takes several.
                case "setq":
                    var assigned = Evaluate(args[1]);
                    _variables[((Symbol)args[0]).Name] = assigned;
                    return assigned;
                case "handent":
                    var handle = Evaluate(args[0]) as string;
                    var document = _session.Document;
                    return long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
                        && !document.Database.GetObjectId(false, new Handle(value), 0).IsErased
                        ? new EntityName { Handle = handle }
                        : null;
                case "prompt":
                    _session.Write(Evaluate(args[0]) as string);
                    return null;
                case "command":
                    var tokens = args.Select(Evaluate).Select(item => item is EntityName entity ? entity.Handle : Convert.ToString(item, CultureInfo.InvariantCulture)).ToList();
                    if (tokens.Count > 0)
                    {
                        _session.RunWithAnswers(tokens[0], tokens.Skip(1).ToList());
                    }

                    return null;
                default:
                    throw new InvalidOperationException("no function definition: " + (name ?? "?"));
            }
        }

        private static object Read(string text, ref int position)
        {
            SkipSpace(text, ref position);
            var ch = text[position];
            if (ch == '(')
            {
                position++;
                var list = new List<object>();
                while (true)
                {
                    SkipSpace(text, ref position);
                    if (text[position] == ')')
                    {
                        position++;
                        return list;
                    }

                    list.Add(Read(text, ref position));
                }
            }

            if (ch == '"')
            {
                var builder = new StringBuilder();
                position++;
                while (text[position] != '"')
                {
                    if (text[position] == '\\')
                    {
                        position++;
                        // Only \n is translated; AutoLISP escapes such as \t give the bare letter
                        // here.
                        builder.Append(text[position] == 'n' ? '\n' : text[position]);
                    }
                    else
                    {
                        builder.Append(text[position]);
                    }

                    position++;
                }

                position++;
                return builder.ToString();
            }

            var start = position;
            while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] != '(' && text[position] != ')')
            {
                position++;
            }

            var atom = text.Substring(start, position - start);
            // Every number becomes a double; AutoLISP keeps integers and reals apart.
            return double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? (object)number : new Symbol { Name = atom };
        }

        private static void SkipSpace(string text, ref int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }
        }
    }
}
