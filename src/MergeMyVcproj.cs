using System;
using System.IO;
using System.Xml;

using NAnt.Core;
using NAnt.Core.Attributes;

namespace DRASANEX.nantToVSTools
{
	/// <summary>
	/// Base of the tasks that merge several project files into one: the inputs, and the output
	/// named by 'output', or by 'name' in the package's build directory.
	/// </summary>
	public abstract class MergeMyVcproj : Task
	{
		protected string _name = null;
		protected string _output = null;
		private FileSet _inputs = new FileSet();

		[TaskAttribute("name", Required = false)]
		public string ProjectName
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// The full path of the output attribute, else &lt;package.builddir&gt;/&lt;name&gt; with
		/// the inputs' extension.
		/// </summary>
		[TaskAttribute("output", Required = false)]
		public string Output
		{
			get
			{
				if (_output != null)
				{
					return Path.GetFullPath(_output);
				}
				return Path.GetFullPath(Path.Combine(Project.Properties["package.builddir"], _name + Path.GetExtension(Inputs.FileItems[0].FileName)));
			}
			set { _output = value; }
		}

		public string OutputName
		{
			get { return Path.GetFileNameWithoutExtension(Output); }
		}

		[FileSet("inputs", Required = true)]
		public FileSet Inputs
		{
			get { return _inputs; }
		}

		/// <summary>
		/// The file name, less its extension, that all the inputs share.
		/// </summary>
		protected string ValidateProjectsCommonName()
		{
			string commonName = null;
			foreach (FileItem item in Inputs.FileItems)
			{
				string name = Path.GetFileNameWithoutExtension(item.FileName);
				if (commonName == null)
				{
					commonName = name;
				}
				else if (commonName != name)
				{
					commonName = null;
					break;
				}
			}
			if (commonName == null)
			{
				throw new BuildException("The inputs do not share one project name: specify 'name=<project name>' or 'output=<filePath>'.");
			}
			return commonName;
		}

		protected void CloseFileAndThrowError(XmlWriter writer, string message)
		{
			if (writer != null)
			{
				writer.Close();
			}
			throw new BuildException(message);
		}

		/// <summary>
		/// Both '\' and '/' become the platform separator; the path stays as relative as it was.
		/// </summary>
		public static string Normalize(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// The deepest folder that holds all the given full paths, ending with a separator.
		/// </summary>
		protected string CalculateCommonBaseFolder(string[] folders)
		{
			string common = folders[0];
			foreach (string folder in folders)
			{
				common = NantToVSTools.GetCommonFolder(common, folder);
			}
			return common.EndsWith(Path.DirectorySeparatorChar.ToString()) ? common : common + Path.DirectorySeparatorChar;
		}
	}
}
