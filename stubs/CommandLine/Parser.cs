// Stand-in for the command-line parser library (version 1.9 API) that the Kit's Settings and
// MainWindow call; no served package has that API. Only the members they use are here.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    /// <summary>
    /// Marks a property that is set from "-x value" on the command line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName)
        {
            ShortName = shortName;
        }

        public char ShortName { get; }
        public string HelpText { get; set; }
    }

    public class Parser
    {
        public static Parser Default { get; } = new Parser();

        /// <summary>
        /// Sets each option property from its "-x value" pair, converted to the property's type;
        /// arguments that are no option are passed over. An unknown option, a missing or a bad
        /// value prints the options and ends the process with exit code 1.
        /// </summary>
        public bool ParseArgumentsStrict(string[] args, object options)
        {
            var properties = options.GetType().GetProperties()
                .Where(p => p.GetCustomAttribute<OptionAttribute>() != null).ToList();
            for (var i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-")) continue;

                var property = properties.FirstOrDefault(p => args[i].Length == 2 && p.GetCustomAttribute<OptionAttribute>().ShortName == args[i][1]);
                if (property == null || i + 1 >= args.Length) Fail(properties, args[i]);
                try
                {
                    property.SetValue(options, Convert.ChangeType(args[++i], property.PropertyType, CultureInfo.InvariantCulture));
                }
                catch (Exception exception) when (exception is FormatException || exception is OverflowException)
                {
                    Fail(properties, args[i - 1]);
                }
            }
            return true;
        }

        private static void Fail(System.Collections.Generic.IEnumerable<PropertyInfo> properties, string argument)
        {
            Console.Error.WriteLine($"Option {argument} is unknown or has no valid value. Options:");
            foreach (var property in properties)
            {
                var option = property.GetCustomAttribute<OptionAttribute>();
                Console.Error.WriteLine($"  -{option.ShortName} VALUE  {option.HelpText}");
            }
            Environment.Exit(1);
        }
    }
}
