// Stand-in for the NAnt host, which no registry serves: the task base class, the attributes that
// bind a task's properties to its build-file element, and the host's small helpers. Only the
// members that the tasks call are here.
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

using NAnt.Core.Attributes;

namespace NAnt.Core.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public class TaskNameAttribute : Attribute
	{
		public string Name;

		public TaskNameAttribute(string name) { Name = name; }
	}

	/// <summary>
	/// Binds a task property to an attribute or a child element of the task's element.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public abstract class BuildElementAttribute : Attribute
	{
		public string Name;
		public bool Required;

		protected BuildElementAttribute(string name) { Name = name; }
	}

	public class TaskAttributeAttribute : BuildElementAttribute
	{
		public TaskAttributeAttribute(string name) : base(name) { }
	}

	public class FileSetAttribute : BuildElementAttribute
	{
		public FileSetAttribute(string name) : base(name) { }
	}

	public class OptionSetAttribute : BuildElementAttribute
	{
		public OptionSetAttribute(string name) : base(name) { }
	}
}

namespace NAnt.Core
{
	public abstract class Task
	{
		public Project Project { get; set; }

		[TaskAttribute("verbose")]
		public bool Verbose { get; set; }

		public string LogPrefix
		{
			get { return "[" + GetType().GetCustomAttribute<TaskNameAttribute>().Name + "] "; }
		}

		protected internal virtual void InitializeTask(XmlNode taskNode) { }

		protected internal abstract void ExecuteTask();

		public void Execute() { ExecuteTask(); }
	}

	public class BuildException : Exception
	{
		public BuildException(string message) : base(message) { }
	}

	/// <summary>
	/// Evaluates the conditions of if/unless attributes: true, false, a == b and a != b.
	/// </summary>
	public static class Expression
	{
		public static bool Evaluate(string expression)
		{
			Match comparison = Regex.Match(expression, @"^(.*?)(==|!=)(.*)$");
			if (comparison.Success)
				return (comparison.Groups[1].Value.Trim() == comparison.Groups[3].Value.Trim()) == (comparison.Groups[2].Value == "==");
			bool value;
			if (bool.TryParse(expression.Trim(), out value))
				return value;
			throw new BuildException("Cannot evaluate the expression '" + expression + "'.");
		}
	}
}

namespace NAnt.Core.Logging
{
	public static class Log
	{
		public static void WriteLine(string format, params object[] args) { Console.WriteLine(format, args); }

		public static void WriteLineIf(bool condition, string format, params object[] args)
		{
			if (condition)
				WriteLine(format, args);
		}
	}
}

namespace NAnt.Core.Util
{
	public static class UriFactory
	{
		public static Uri CreateUri(string uri) { return new Uri(uri); }
	}
}
