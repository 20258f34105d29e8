// Stand-in for the argument attributes of the outside command-line parser library (namespace
// CommandLineParser.Arguments), which no registry here serves. Only the constructors and
// properties that src/CommandlineOptions.cs uses.
using System;
using System.IO;
using System.Linq;
using CommandLineParser.Exceptions;

namespace CommandLineParser.Arguments
{
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class Argument : Attribute
    {
        protected Argument(char shortName)
        {
            ShortName = shortName;
            Optional = true;
        }

        public char ShortName { get; private set; }

        public string LongName { get; set; }

        public string Description { get; set; }

        public bool Optional { get; set; }

        /// <summary>
        /// The argument may be given more than once and fills an array
        /// </summary>
        public bool AllowMultiple { get; set; }

        /// <summary>
        /// What the property is set to when the argument is not given
        /// </summary>
        public object DefaultValue { get; set; }

        internal abstract object Convert(string value);
    }

    public class SwitchArgument : Argument
    {
        public SwitchArgument(char shortName, bool defaultValue) : base(shortName)
        {
            DefaultValue = defaultValue;
        }

        internal override object Convert(string value)
        {
            return true;
        }
    }

    public class ValueArgument : Argument
    {
        private readonly Type _valueType;

        public ValueArgument(Type valueType, char shortName) : base(shortName)
        {
            _valueType = valueType;
        }

        internal override object Convert(string value)
        {
            if (_valueType.IsEnum)
                return Enum.Parse(_valueType, value);
            return System.Convert.ChangeType(value, _valueType);
        }
    }

    public class EnumeratedValueArgument : ValueArgument
    {
        public EnumeratedValueArgument(Type valueType, char shortName) : base(valueType, shortName)
        {
        }

        /// <summary>
        /// The values accepted, separated by ';'; none when not set
        /// </summary>
        public string AllowedValues { get; set; }

        internal override object Convert(string value)
        {
            if (AllowedValues == null || !AllowedValues.Split(';').Contains(value))
                throw new CommandLineException("Value " + value + " is not allowed for argument -" + ShortName + " (allowed: " + (AllowedValues ?? "").Replace(";", ", ") + ")");
            return base.Convert(value);
        }
    }

    public class FileArgument : Argument
    {
        public FileArgument(char shortName) : base(shortName)
        {
        }

        public bool FileMustExist { get; set; }

        internal override object Convert(string value)
        {
            var file = new FileInfo(value);
            if (FileMustExist && !file.Exists)
                throw new FileNotFoundException("File " + file.FullName + " not found and FileMustExist flag is set to true.", file.FullName);
            return file;
        }
    }

    public class DirectoryArgument : Argument
    {
        public DirectoryArgument(char shortName) : base(shortName)
        {
        }

        public bool DirectoryMustExist { get; set; }

        internal override object Convert(string value)
        {
            var dir = new DirectoryInfo(value);
            if (DirectoryMustExist && !dir.Exists)
                throw new DirectoryNotFoundException("Directory " + dir.FullName + " not found and DirectoryMustExist flag is set to true.");
            return dir;
        }
    }
}
