// Stand-in for the NAnt host, which no registry serves: the project with its property, option-set
// and file-set tables, and the loader that runs a build file's tasks as NAnt does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

using EA.PackageSystem.PackageCore;
using NAnt.Core.Attributes;

namespace NAnt.Core
{
	/// <summary>
	/// A table of named entries in the order they were defined; a missing name gives null.
	/// </summary>
	public class NamedTable<T> : IEnumerable where T : class
	{
		private OrderedDictionary table = new OrderedDictionary();

		public int Count { get { return table.Count; } }

		public bool Contains(string name) { return table.Contains(name); }

		public T this[string name]
		{
			get { return (T)table[name]; }
			set { table[name] = value; }
		}

		public IEnumerator GetEnumerator() { return table.GetEnumerator(); }
	}

	public class Project
	{
		public NamedTable<string> Properties { get; } = new NamedTable<string>();
		public NamedTable<OptionSet> NamedOptionSets { get; } = new NamedTable<OptionSet>();
		public NamedTable<FileSet> NamedFileSets { get; } = new NamedTable<FileSet>();

		/// <summary>
		/// Replaces each ${name} with the property's value; an undefined name is an error.
		/// </summary>
		public string ExpandProperties(string text)
		{
			// Only a bare property name is looked up between the braces in this stub, unlike NAnt,
			// which evaluates that text as an expression that can hold functions and operators.
			return Regex.Replace(text, @"\$\{([^}]*)\}", delegate (Match match)
			{
				string name = match.Groups[1].Value.Trim();
				if (!Properties.Contains(name))
					throw new BuildException("Property '" + name + "' has not been set.");
				return Properties[name];
			});
		}

		/// <summary>
		/// Loads the build file and runs its elements in document order, with its folder as the
		/// current directory. Task elements are matched by [TaskName] to the given assemblies' tasks.
		/// </summary>
		public static void Run(string buildFile, params Assembly[] taskAssemblies)
		{
			Dictionary<string, Type> taskTypes = new Dictionary<string, Type>();
			foreach (Assembly assembly in taskAssemblies)
				foreach (Type type in assembly.GetTypes())
				{
					TaskNameAttribute taskName = type.GetCustomAttribute<TaskNameAttribute>();
					if (!type.IsAbstract && taskName != null)
						taskTypes[taskName.Name] = type;
				}

			buildFile = Path.GetFullPath(buildFile);
			XmlDocument doc = new XmlDocument();
			doc.Load(buildFile);

			string previousDirectory = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(Path.GetDirectoryName(buildFile));
			PackageMap.Instance = new PackageMap();
			Project project = new Project();
			try
			{
				foreach (XmlNode node in doc.DocumentElement.ChildNodes)
				{
					XmlElement element = node as XmlElement;
					if (element == null)
						continue;
					string name = element.GetAttribute("name");
					// Top-level elements run with no if or unless test in this stub, unlike NAnt,
					// which skips a task whose if is false; a target element fails here as an
					// unknown task, while NAnt treats targets as targets.
					switch (element.Name)
					{
						case "property":
							project.Properties[name] = project.ExpandProperties(element.GetAttribute("value"));
							break;
						case "optionset":
							project.NamedOptionSets[name] = project.ReadOptionSet(element, new OptionSet());
							break;
						case "fileset":
							project.NamedFileSets[name] = project.ReadFileSet(element, new FileSet());
							break;
						case "masterversions":
							foreach (XmlElement package in element.SelectNodes("package"))
								PackageMap.Instance.Releases.Add(new Release(package.GetAttribute("name"), package.GetAttribute("version"), package.GetAttribute("autobuildclean")));
							break;
						default:
							Type taskType;
							if (!taskTypes.TryGetValue(element.Name, out taskType))
								throw new BuildException("Unknown task <" + element.Name + ">.");
							project.RunTask((Task)Activator.CreateInstance(taskType), element);
							break;
					}
				}
			}
			finally
			{
				Directory.SetCurrentDirectory(previousDirectory);
			}
		}

		private void RunTask(Task task, XmlElement element)
		{
			task.Project = this;
			foreach (PropertyInfo property in task.GetType().GetProperties())
			{
				BuildElementAttribute binding = property.GetCustomAttribute<BuildElementAttribute>();
				if (binding == null)
					continue;
				XmlNode node = binding is TaskAttributeAttribute ? element.Attributes[binding.Name] : element[binding.Name];
				if (node == null)
				{
					if (binding.Required)
						throw new BuildException(string.Format("'{0}' is required for <{1}>.", binding.Name, element.Name));
				}
				else if (binding is TaskAttributeAttribute)
					property.SetValue(task, Convert.ChangeType(ExpandProperties(node.Value), property.PropertyType));
				else if (binding is FileSetAttribute)
					ReadFileSet((XmlElement)node, (FileSet)property.GetValue(task));
				else
					ReadOptionSet((XmlElement)node, (OptionSet)property.GetValue(task));
			}
			task.InitializeTask(element);
			task.Execute();
		}

		private OptionSet ReadOptionSet(XmlElement element, OptionSet optionSet)
		{
			foreach (XmlElement option in element.SelectNodes("option"))
				optionSet.Options[option.GetAttribute("name")] = ExpandProperties(option.GetAttribute("value"));
			return optionSet;
		}

		private FileSet ReadFileSet(XmlElement element, FileSet fileSet)
		{
			string baseDirectory = ExpandProperties(element.GetAttribute("basedir"));
			fileSet.BaseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory.Length == 0 ? "." : baseDirectory));
			foreach (XmlElement pattern in element.SelectNodes("includes|excludes"))
			{
				string name = ExpandProperties(pattern.GetAttribute("name"));
				if (pattern.Name == "excludes")
					fileSet.Excludes.Add(name);
				else
					fileSet.Includes.Add(new KeyValuePair<string, bool>(name, pattern.GetAttribute("asis") == "true"));
			}
			return fileSet;
		}
	}
}
