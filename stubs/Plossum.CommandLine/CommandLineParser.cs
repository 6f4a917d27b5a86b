// Stand-in for the Plossum.CommandLine library, which no package registry serves. It holds only
// the members that BluBoxControlServer's Program uses: Windows-style options ("/name:value" or
// "/name") read from this process's own command line onto the properties of an options object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Plossum.CommandLine
{
	[Flags]
	public enum OptionStyles
	{
		Windows = 1
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CommandLineManagerAttribute : Attribute
	{
		/// <summary>
		/// Parse in this stub never reads this attribute and always takes the Windows form
		/// "/name:value" or "/name", whereas the library parses by the styles enabled here, which
		/// may include Unix-style options.
		/// </summary>
		public OptionStyles EnabledOptionStyles { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class CommandLineOptionGroupAttribute : Attribute
	{
		public CommandLineOptionGroupAttribute(string id)
		{
			Id = id;
		}

		public string Id { get; private set; }

		public string Name { get; set; }

		public bool RequireExplicitAssignment { get; set; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CommandLineOptionAttribute : Attribute
	{
		public string Name { get; set; }

		public string GroupId { get; set; }

		public string Description { get; set; }

		public object DefaultAssignmentValue { get; set; }

		public bool RequireExplicitAssignment { get; set; }
	}

	public class ErrorInfo
	{
		public ErrorInfo(string message)
		{
			Message = message;
		}

		public string Message { get; private set; }
	}

	public class CommandLineParser
	{
		private readonly object _options;
		private readonly List<ErrorInfo> _errors = new List<ErrorInfo>();

		public CommandLineParser(object options)
		{
			_options = options;
		}

		public bool HasErrors
		{
			get { return _errors.Count > 0; }
		}

		public IEnumerable<ErrorInfo> Errors
		{
			get { return _errors; }
		}

		/// <summary>
		/// Reads the arguments of this process, without the program name.
		/// </summary>
		public void Parse()
		{
			_errors.Clear();
			var type = _options.GetType();
			var groups = type.GetCustomAttributes(typeof(CommandLineOptionGroupAttribute), true).Cast<CommandLineOptionGroupAttribute>().ToList();
			var args = Environment.GetCommandLineArgs().Skip(1).ToList();

			for (int i = 0; i < args.Count; i++)
			{
				var arg = args[i];
				if (!arg.StartsWith("/"))
				{
					_errors.Add(new ErrorInfo(string.Format("Unexpected argument '{0}'.", arg)));
					continue;
				}

				var separator = arg.IndexOf(':');
				var name = separator < 0 ? arg.Substring(1) : arg.Substring(1, separator - 1);
				var value = separator < 0 ? null : arg.Substring(separator + 1);
				// "/ip: 127.0.0.1" arrives as two arguments; the second one is the value.
				if (value == string.Empty && i + 1 < args.Count && !args[i + 1].StartsWith("/"))
				{
					value = args[++i];
				}

				var property = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
					.FirstOrDefault(item => getOption(item) != null && string.Equals(getOption(item).Name, name, StringComparison.OrdinalIgnoreCase));
				if (property == null)
				{
					_errors.Add(new ErrorInfo(string.Format("Unknown option '{0}'.", name)));
					continue;
				}

				var option = getOption(property);
				if (string.IsNullOrEmpty(value))
				{
					if (option.DefaultAssignmentValue != null)
					{
						value = Convert.ToString(option.DefaultAssignmentValue);
					}
					else if (option.RequireExplicitAssignment || groups.Any(group => group.Id == option.GroupId && group.RequireExplicitAssignment))
					{
						_errors.Add(new ErrorInfo(string.Format("Option '{0}' requires a value.", name)));
						continue;
					}
				}

				property.GetSetMethod(true).Invoke(_options, new object[] { Convert.ChangeType(value, property.PropertyType) });
			}
		}

		private static CommandLineOptionAttribute getOption(PropertyInfo property)
		{
			return (CommandLineOptionAttribute)Attribute.GetCustomAttribute(property, typeof(CommandLineOptionAttribute));
		}
	}
}
