// Stand-in for the outside command-line parser library (namespaces CommandLineParser,
// CommandLineParser.Arguments, CommandLineParser.Exceptions), which no registry here serves.
// Written from its callers in src/CommandlineOptions.cs, with only the members they use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;

namespace CommandLineParser
{
    /// <summary>
    /// Sets the properties of a target object that carry argument attributes from a command line
    /// of "-s value" and "--long value" words
    /// </summary>
    public class CommandLineParser
    {
        private readonly List<KeyValuePair<Argument, PropertyInfo>> _arguments = new List<KeyValuePair<Argument, PropertyInfo>>();
        private object _target;

        public void ExtractArgumentAttributes(object target)
        {
            _target = target;
            foreach (PropertyInfo property in target.GetType().GetProperties())
            {
                foreach (Argument argument in property.GetCustomAttributes(typeof(Argument), true))
                    _arguments.Add(new KeyValuePair<Argument, PropertyInfo>(argument, property));
            }
        }

        public void ParseCommandLine(string[] args)
        {
            var given = new List<object>[_arguments.Count];
            for (int i = 0; i < args.Length; i++)
            {
                int index = Find(args[i]);
                if (index < 0)
                    throw new CommandLineException("Unknown argument: " + args[i]);
                Argument argument = _arguments[index].Key;
                List<object> values = given[index] ?? (given[index] = new List<object>());
                if (argument is SwitchArgument)
                {
                    values.Add(true);
                    continue;
                }
                if (i + 1 == args.Length || Find(args[i + 1]) >= 0)
                    throw new CommandLineException("Value argument " + args[i] + " must be followed by a value.");
                values.Add(argument.Convert(args[++i]));
                // an argument that may repeat also takes the plain words that follow its value
                while (argument.AllowMultiple && i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                    values.Add(argument.Convert(args[++i]));
            }

            for (int index = 0; index < _arguments.Count; index++)
            {
                Argument argument = _arguments[index].Key;
                PropertyInfo property = _arguments[index].Value;
                List<object> values = given[index];
                if (values == null)
                {
                    if (!argument.Optional)
                        throw new CommandLineException("Argument -" + argument.ShortName + " is not marked as optional and was not found on the command line.");
                    if (argument.DefaultValue != null)
                        property.SetValue(_target, argument.DefaultValue, null);
                }
                else if (argument.AllowMultiple)
                {
                    Array array = Array.CreateInstance(property.PropertyType.GetElementType(), values.Count);
                    for (int v = 0; v < values.Count; v++)
                        array.SetValue(values[v], v);
                    property.SetValue(_target, array, null);
                }
                else
                    property.SetValue(_target, values.Last(), null);
            }
        }

        public void ShowUsage()
        {
            Console.WriteLine("Usage:");
            foreach (Argument argument in _arguments.Select(x => x.Key))
            {
                Console.WriteLine("  -{0}, --{1}{2}\t{3}",
                    argument.ShortName,
                    argument.LongName,
                    argument is SwitchArgument ? "" : " <value>",
                    argument.Description);
            }
        }

        private int Find(string word)
        {
            return _arguments.FindIndex(x => word == "-" + x.Key.ShortName || word == "--" + x.Key.LongName);
        }
    }
}

namespace CommandLineParser.Exceptions
{
    public class CommandLineException : Exception
    {
        public CommandLineException(string message) : base(message)
        {
        }
    }
}
